<?xml version="1.0" encoding="utf-8"?>
<!-- The error report of the bulk import: one table row for each Errors row of Errors.xml. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:template match="/DocumentElement">
    <html>
      <head>
        <title>Bulk Import - Error List</title>
      </head>
      <body>
        <h3>Error List</h3>
        <table border="1" cellpadding="4" cellspacing="0">
          <tr>
            <th>Row No.</th>
            <th>Column No.</th>
            <th>Description</th>
          </tr>
          <xsl:for-each select="Errors">
            <tr>
              <td><xsl:value-of select="RowNo"/></td>
              <td><xsl:value-of select="ColumnNo"/></td>
              <td><xsl:value-of select="Description"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
