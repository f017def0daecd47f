/*
 * Checks a caret-separated bulk upload that is already held in allLines, line by line, against
 * reference data fetched from bulkImp, and imports the lines that pass. Whole-file checks run
 * first: every branch code must exist, branch codes returned by the deductor lookup are rejected,
 * and data already stored for the month triggers a Yes/No prompt. An error from the first two
 * checks skips the per-line checks. Each line is then checked field by field, and every problem
 * becomes an ErrorList entry keyed by row and column. Lines without errors get a row number
 * appended and go to ImportData in batches of 10000, and any collected error is passed to
 * GenerateErrorFile and makes the result false.
 */
#region using statements

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using Ionic.Zip;
using Jalsano.Framework;
using Jalsano.TDS.BusinessObjects;

#endregion using statements

namespace SeldeNix
{
    public partial class SeldeNix : Form
    {
        /// <summary>
        ///     To Validate bulkfile uploaded
        /// </summary>
        /// <param name="filePath"></param>
        private bool HasValidData(string filePath)
        {
            // Doubles as the 1-based line counter that the LINQ projection into lineBranches
            // increments; it is not reset afterwards.
            int count = 1;
            // Per-line totals for the payment, tax, surcharge and cess. They are reset at the
            // start of each line and compared after the reason column, so a value from an earlier
            // line never reaches the next line's checks.
            double taxAmount = 0,
                   grossedAmount = 0,
                   surChargeAmt = 0,
                   cessAmt = 0,
                   surChargeRate = 0,
                   cessRate = 0;
            // Shared out target for every double.TryParse below. Each amount is copied from it
            // right after its own parse, before the next field overwrites it.
            double parsedValue;
            // Starts true and turns false only when a batch import fails or when any error was
            // collected, so lines that did import can still end in a false result.
            bool isValid = true;
            // Comma-joined distinct branch codes, built only when the branch check passes. It is
            // then passed to both BranchDeductorList and GetDeductionCount.
            string branchCodes = "";
            // Every error of the run goes here. A row number found in this list later removes that
            // line from the import.
            var errors = new List<ErrorList>();
            // Lines are split on the caret with StringSplitOptions.None, so empty fields keep
            // their place and column indexes stay fixed.
            string[] seperator = { "^" };
            // Per-line flag. Any field error sets it, and after the column checks it decides
            // whether the raw line goes into errorLines; it is then cleared for the next line.
            HasCriticalError = false;
            List<CountryCode> bankCountryCodes;
            IEnumerable<Branch> missingBranchIds = null;

            // ErrorRowNo counts from 1 and is raised once for each failed line at the end of the
            // loop.
            ErrorRowNo = 1;
            WriteLog("Validation Started");
            _status = "Validation started..";
            // _status is set before each ReportProgress call, and every call here reports a
            // percentage of 1.
            worker.ReportProgress(1);
            // HasError is set only by the whole-file branch and deductor checks below, and it
            // decides whether the per-line loop runs at all.
            HasError = false;
            // Raw text of each failed line, written to a per-month text file when errors exist.
            var errorLines = new List<string>();
            // All reference data is fetched once, before any line is read. branchTable and
            // branches are stored in fields, not in locals.
            bankCountryCodes = bulkImp.GetAllBankCountryCode();
            branchTable = bulkImp.BranchTable();
            branches = bulkImp.GetCompanyBranchesDetail();
            List<TaxSections> taxSections = bulkImp.GetTaxSections();
            DefaultSettings defaultSettings = bulkImp.GetDefaultSettings();
            // Maps each section name to its form type as an int, leaving out FORM16 sections and
            // section id 15. A line's section takes its formId from here, and that formId later
            // decides whether the bank country code applies.
            var sectionTaxType = taxSections.Where(tax => (tax.FormType != FormType.FORM16) && (tax.SectionId != 15)).Select(tax => new
                                                                                                                                   {
                                                                                                                                       tax.SectionId,
                                                                                                                                       Section = tax.SectionName,
                                                                                                                                       formId = (int) tax.FormType
                                                                                                                                   }).ToList();

            // Field 0 of every line is the branch code. Each line yields a new Branch object, so
            // Distinct relies on Branch's own equality to merge repeated codes.
            var uploadedBranch = allLines.Select(line => new Branch
                                                         {
                                                             BranchCode = line.Split(seperator, StringSplitOptions.None)[0]
                                                         }).Distinct().ToArray();
            // Branch codes from the BRANCHCODE column of branchTable, wrapped as Branch objects so
            // that Except can compare them with the uploaded ones.
            var existingBranch = (from branch in branchTable.AsEnumerable()
                                  select new Branch
                                         {
                                             BranchCode = branch.Field<string>("BRANCHCODE")
                                         }).ToArray();
            // Except is lazy. It is enumerated by the Count call below and again by the join.
            missingBranchIds = uploadedBranch.Except(existingBranch);
            existingBranch = null;
            var lineBranches = allLines.Select(line => new
                                                       {
                                                           LineNo = count++,
                                                           BranchCode = line.Split(seperator, StringSplitOptions.None)[0],
                                                           FormID = line.Split(seperator, StringSplitOptions.None)[3] == "13" ? (int) FormType.FORM13 : (int) FormType.FORM26
                                                       }).ToList();
            if (missingBranchIds.Count() > 0)
            {
                var missingBranch = (from b in lineBranches
                                     join c in missingBranchIds on b.BranchCode
                                         equals c.BranchCode
                                     group b by new
                                              {
                                                  b.BranchCode
                                              }
                                         into gg
                                     select new
                                            {
                                                RowNo = gg.Min(item => item.LineNo),
                                                gg.Key.BranchCode
                                            }).ToList();
                foreach (var row in missingBranch)
                {
                    // Setting HasError here is what keeps the per-line loop from running.
                    HasError = true;
                    errors.Add(CreateError(row.RowNo, "1", "Branch Code (" + row.BranchCode + ") doesn't exists."));
                }
                missingBranch = null;
            }
            // Runs only when every uploaded branch code exists.
            if (errors.Count == 0)
            {
                // Builds ",A,B" and then drops the leading comma to give "A,B". With no lines at
                // all, branchCodes stays empty and Substring(1) throws
                // ArgumentOutOfRangeException.
                foreach (var row in uploadedBranch)
                {
                    branchCodes += "," + row.BranchCode;
                }
                branchCodes = branchCodes.Substring(1);
                // Looks up codes for the selected quarter, with _quarter passed as a short. The
                // codes it returns drive the errors below.
                var deductorCodes = bulkImp.BranchDeductorList(branchCodes.StartsWith(",") ? branchCodes.Remove(0, 1) : branchCodes, (short) _quarter);
                // Inner join: a line matches when its branch code appears in deductorCodes. Each
                // returned code therefore yields one error at its first line, with "NA" as the
                // column.
                var missingDeductorCode = (from branch in lineBranches
                                           join code in deductorCodes on branch.BranchCode
                                               equals code
                                           group branch by new
                                                           {
                                                               branch.BranchCode
                                                           }
                                               into gg
                                           select new
                                                  {
                                                      RowNo = gg.Min(item => item.LineNo),
                                                      gg.Key.BranchCode
                                                  }).ToList();

                deductorCodes = null;
                foreach (var code in missingDeductorCode)
                {
                    HasError = true;
                    errors.Add(CreateError(code.RowNo, "NA", "Deductor Details are not available for the selected month of quarter for BranchCode (" + code.BranchCode + ")."));
                }
            }
            // Runs only when neither earlier check added errors, so errors is empty on entry.
            if (errors.Count == 0)
            {
                // The table supplies BRANCHCODE and FORMID pairs for the selected month. A line
                // matches only when both its branch code and its form id (FORM13 or FORM26, from
                // field 3) equal a row in the table.
                DataTable deductionCount = bulkImp.GetDeductionCount(branchCodes, Convert.ToInt32(selectedMonth));
                var linesWithStoredData = (from branch in lineBranches
                                           join code in deductionCount.AsEnumerable() on new
                                                                                          {
                                                                                              BranchCode = branch.BranchCode,
                                                                                              FormID = branch.FormID
                                                                                          }
                                               equals new
                                                      {
                                                          BranchCode = code.Field<string>("BRANCHCODE"),
                                                          FormID = code.Field<int>("FORMID")
                                                      }
                                           select new
                                                  {
                                                      branch.LineNo,
                                                      branch.BranchCode
                                                  }).ToList();

                // Since errors is empty here, the first matching line always shows the prompt. Yes
                // breaks out, so the prompt appears at most once. No returns false at once, with
                // no per-line checks, no import and no error file.
                foreach (var line in linesWithStoredData)
                {
                    if (linesWithStoredData.Count() > 0)
                    {
                        if (!errors.Exists(error => error.RowNo == line.LineNo))
                        {
                            if (MessageBox.Show("For selected month, data is found available.\nRecords in given import file will be added to existing data.\nDo ensure same data is not imported again. It will lead to duplication of records.", "Confirm!!", MessageBoxButtons.YesNo) == DialogResult.No)
                            {
                                return false;
                            }
                            break;
                        }
                    }
                }
                // The lookup lists are no longer needed once the per-line checks start.
                lineBranches = null;
                linesWithStoredData = null;
            }
            WriteLog("Before Entering Validation loop");
            // Per-line checks run only when the whole-file checks found nothing. Otherwise control
            // goes straight to the error file at the end.
            if (!HasError)
            {
                // The status text uses the 0-based lineNo, so the first line reads "Validating 0
                // of N Records".
                for (int lineNo = 0, totalLines = allLines.Length; lineNo < totalLines; lineNo++)
                {
                    _status = ("Validating " + lineNo + " of " + totalLines + " Records");
                    worker.ReportProgress(1);
                    // indexNo walks the fields from left to right, starting at 1 because field 0
                    // (the branch code) was checked above. Each error reports lineNo + 1 as its
                    // row and indexNo + 1 as a 1-based column, so the section at index 1 shows as
                    // column 2. Every block ends with indexNo++, so a field whose check is skipped
                    // still moves the index on.
                    int indexNo = 1;

                    // Indexes up to 25 are read below with no length check, so each line needs at
                    // least 26 fields.
                    string[] row = allLines[lineNo].Split(seperator, StringSplitOptions.None);
                    // Totals are cleared for each line. An amount that fails its checks stays 0
                    // for the later cross-checks.
                    grossedAmount = 0;
                    taxAmount = 0;
                    surChargeRate = 0;
                    surChargeAmt = 0;
                    cessRate = 0;
                    cessAmt = 0;
                    #region #ColValidation

                    string uin, pan, deducteeCode, name, address1,
                           address2, address3, address4, city, stateCd, paidDate,
                           grossAmt, certificateNo, hasDeduction, itRateText, taxAmountText,
                           surChargeRateText, surChargeAmtText, cessRateText, cessAmtText,
                           txnDate, dedReason, bankCountryCode;
                    //////////////////////// Section
                    var sec = (row[indexNo].Trim());

                    // formId stays 0 when the section is not in sectionTaxType. Only the bank
                    // country check reads it.
                    int formId = 0;
                    if (sec.Length > 0)
                    {
                        // The lookup trims both sides and ignores case.
                        if (sectionTaxType.FindIndex(s => s.Section.Trim().ToUpper() == sec.ToUpper().Trim()) != -1)
                        {
                            formId = sectionTaxType[sectionTaxType.FindIndex(s => s.Section.Trim().ToUpper() == sec.ToUpper().Trim())].formId;
                        }
                        // Whatever the lookup found, only 194A or 195, in any case, is accepted.
                        if (sec.ToUpper() != "194A" && sec.ToUpper() != "195")
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(),
                                                   "Section should be either 194A/195."));
                            HasCriticalError = true;
                        }
                    }
                    else
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(),
                                               "Specify section."));
                        HasCriticalError = true;
                    }
                    indexNo++;

                    //////////////////////// Deductee Name
                    name = row[indexNo].Trim();
                    // A name is required, and a non-empty one must pass ValidateAlphaNumeric.
                    if (name.Length == 0)
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(),
                                               "Specify Deductee Name."));
                        HasCriticalError = true;
                    }
                    else
                    {
                        if (!ValidateAlphaNumeric(name))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(),
                                                   "Specify Valid Deductee Name"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// PAN Validation
                    pan = row[indexNo].Trim();
                    // PAN is optional. It is rejected only when the upper-cased input equals the
                    // PAN in the default settings, which is compared exactly as stored. No check
                    // is made when there are no default settings.
                    if (pan.Length > 0)
                    {
                        if (defaultSettings != null)
                        {
                            if (pan.ToUpper() == defaultSettings.Pan)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Given PAN is bank PAN number."));
                                HasCriticalError = true;
                            }
                        }
                    }
                    indexNo++;

                    //////////////////////// Deductee Code Validation
                    deducteeCode = row[indexNo].Trim();
                    // The code is compared after Common.ConvertToInt, so what counts is whether
                    // the converted number is 1 or 2, not the exact text.
                    if (deducteeCode.Length == 0)
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify DeducteeCode"));
                        HasCriticalError = true;
                    }
                    else if (Common.ConvertToInt(deducteeCode) != 1 && Common.ConvertToInt(deducteeCode) != 2)
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify either 01 or 02"));
                        HasCriticalError = true;
                    }
                    indexNo++;

                    //////////////////////// Address1 Validation
                    address1 = row[indexNo].Trim();
                    // The four address fields are optional. A non-empty one must pass
                    // ValidateAlphaNumeric.
                    if (address1.Trim().Length > 0)
                    {
                        if (!ValidateAlphaNumeric(address1))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Address1"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// Address2 Validation
                    address2 = row[indexNo].Trim();
                    if (address2.Trim().Length > 0)
                    {
                        if (!ValidateAlphaNumeric(address2))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Address2"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// Address3 Validation
                    address3 = row[indexNo].Trim();
                    if (address3.Trim().Length > 0)
                    {
                        if (!ValidateAlphaNumeric(address3))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Address3"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// Address4 Validation
                    address4 = row[indexNo].Trim();
                    if (address4.Trim().Length > 0)
                    {
                        if (!ValidateAlphaNumeric(address4))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Address4"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// City Validation
                    city = row[indexNo].Trim();
                    // City is optional. A non-empty city must pass ValidateLength with the
                    // "Address" rule first and then ValidateAlphaNumeric, so a city that is too
                    // long reports only the length error.
                    if (city.Trim().Length > 0)
                    {
                        if (ValidateLength(city, "Address"))
                        {
                            if (!ValidateAlphaNumeric(city))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid City Name"));
                                HasCriticalError = true;
                            }
                        }
                        else
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "City Name should be less than 25 characters"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// State Validation
                    stateCd = row[indexNo].Trim();
                    // State code is optional. A non-empty one is converted with ConvertToInt
                    // before ValidateStateCode sees it.
                    if (stateCd.Length > 0)
                    {
                        if (!ValidateStateCode(Common.ConvertToInt(stateCd)))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid State Code."));
                            HasCriticalError = true;
                        }
                    }
                    // Two increments: index 11 is passed over with no check, and the payment
                    // amount is read from index 12.
                    indexNo++;
                    indexNo++;

                    //////////////////////// Amount Of Payment Validation
                    grossAmt = (Common.ConvertToDouble(row[indexNo].Trim()) / 100).ToString();
                    // The text comes from a double, so it is measured against 13 and then read
                    // back with double.TryParse, in the same current culture that ToString used.
                    if (grossAmt.Length > 0)
                    {
                        if (grossAmt.Length > 13)
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Amount of payment is very big. Check the amount."));
                            HasCriticalError = true;
                        }
                        else if (!double.TryParse(grossAmt, out parsedValue))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Amount of payment"));
                            HasCriticalError = true;
                        }
                        else
                        {
                            // A value of 0 or below is rejected. Only a positive amount is kept in
                            // grossedAmount for the final cross-check.
                            if (Convert.ToDouble(grossAmt) <= 0)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Amount of payment should be greater than zero."));
                                HasCriticalError = true;
                            }
                            else
                                grossedAmount = parsedValue;
                        }
                    }
                    else
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Amount of payment"));
                        HasCriticalError = true;
                    }
                    indexNo++;

                    //////////////////////// Payment Date Validation
                    paidDate = row[indexNo].Trim();
                    if (paidDate.Length > 0)
                    {
                        // The date arrives as yyyyMMdd and is rewritten as dd/MM/yyyy, so
                        // "20130415" becomes "15/04/2013". Text that does not match yyyyMMdd
                        // becomes empty, which then fails the dd/MM/yyyy test, and the format
                        // error is reported.
                        paidDate = TryParseExactFormat(paidDate, "yyyyMMdd") ? DateTime.ParseExact(paidDate, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty;
                        if (!TryParseExactFormat(paidDate, "dd/MM/yyyy"))
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Paid/Credited date should be in DD/MM/YYYY format"));
                            HasCriticalError = true;
                        }
                        else
                        {
                            // Both range checks run, so one date can add two errors: one against
                            // the selected month and one against that month's quarter.
                            if (!ValidatePaidDate(DateTime.ParseExact(paidDate, "dd/MM/yyyy", CultureInfo.InvariantCulture)))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Paid/Credited date should be with in the selected month of Financial year"));
                                HasCriticalError = true;
                            }
                            if (!HasValidCreditedDate(DateTime.ParseExact(paidDate, "dd/MM/yyyy", CultureInfo.InvariantCulture)))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Paid/Credited date should be with in the quarter of the selected month of Financial year"));
                                HasCriticalError = true;
                            }
                        }
                    }
                    else
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Paid/Credited date"));
                        HasCriticalError = true;
                    }
                    indexNo++;

                    //////////////////////// Non Deduction Flag
                    hasDeduction = row[indexNo].Trim().ToUpper();
                    // Any value other than Y or N, in any case, is an error. Such a line then
                    // skips both the N-only tax blocks and the Y-only rule that requires a reason.
                    if (hasDeduction.ToUpper() != "Y" && hasDeduction.ToUpper() != "N")
                    {
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Non Deduction Entry Should be 'Y' or 'N'"));
                        HasCriticalError = true;
                    }
                    indexNo++;

                    // The tax columns at indexes 15 to 21 are checked only on N lines. On other
                    // lines they are skipped, but indexNo still moves past them.
                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// ITRate Validation
                        itRateText = row[indexNo].Trim();
                        // The IT rate is required on N lines and must be above 0 and below 100.
                        // Each failing test adds its own error, and the rate is not stored.
                        if (itRateText.Length > 0)
                        {
                            if (!double.TryParse(itRateText, out parsedValue))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid IT Rate"));
                                HasCriticalError = true;
                            }
                            else
                            {
                                // The three tests do not overlap: a negative rate gets only the
                                // negative error, 0 gets only the zero error, and 100 or more gets
                                // only the limit error.
                                if (Convert.ToDouble(itRateText) < 0)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " IT Rate can't be negative"));
                                    HasCriticalError = true;
                                }
                                if (Convert.ToDouble(itRateText) >= 100)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " IT Rate Should be less than 100%"));
                                    HasCriticalError = true;
                                }
                                if (Convert.ToDouble(itRateText) == 0)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " IT Rate Should be greater than Zero."));
                                    HasCriticalError = true;
                                }
                            }
                        }
                        else
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify IT Rate"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// IT Amount Validation
                        taxAmountText = (Common.ConvertToDouble(row[indexNo].Trim()) / 100).ToString();
                        if (taxAmountText.Length > 0)
                        {
                            if (taxAmountText.Length > 13)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Amount of payment is very big. Check the amount."));
                                HasCriticalError = true;
                            }
                            else
                            {
                                if (!double.TryParse(taxAmountText, out parsedValue))
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid IT Amount"));
                                    HasCriticalError = true;
                                }
                                else
                                {
                                    // check stays true only for a positive amount, which is then
                                    // kept in taxAmount.
                                    bool check = true;
                                    if (Convert.ToDouble(taxAmountText) == 0.0)
                                    {
                                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " IT Amount Should be greater than Zero."));
                                        check = false;
                                        HasCriticalError = true;
                                    }
                                    // A negative amount passes the zero test and fails this one,
                                    // so each bad amount adds exactly one error.
                                    if (Convert.ToDouble(taxAmountText) < 0)
                                    {
                                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " IT Amount can't be negative"));
                                        check = false;
                                        HasCriticalError = true;
                                    }
                                    if (check)
                                        taxAmount = parsedValue;
                                }
                            }
                        }
                        else
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify IT Amount"));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// Surcharge Rate Validation
                        surChargeRateText = row[indexNo].Trim();
                        // The surcharge rate is optional. It is kept only when it is strictly
                        // between 0 and 100, so an empty or zero rate leaves surChargeRate at 0.
                        if (surChargeRateText.Length > 0)
                        {
                            if (!double.TryParse(surChargeRateText, out parsedValue))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Surcharge Rate"));
                                HasCriticalError = true;
                            }
                            else
                            {
                                if (Convert.ToDouble(surChargeRateText) < 0)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Surcharge Rate can't be negative"));
                                    HasCriticalError = true;
                                }
                                if (Convert.ToDouble(surChargeRateText) >= 100)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Surcharge Rate Should be less than 100%"));
                                    HasCriticalError = true;
                                }
                                if (Convert.ToDouble(surChargeRateText) > 0 && Convert.ToDouble(surChargeRateText) < 100)
                                    surChargeRate = parsedValue;
                            }
                        }
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// Surcharge Amount Validation
                        surChargeAmtText = (Common.ConvertToDouble(row[indexNo].Trim()) / 100).ToString();
                        if (surChargeAmtText.Length > 0)
                        {
                            if (surChargeAmtText.Length > 13)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Amount of payment is very big. Check the amount."));
                                HasCriticalError = true;
                            }
                            else
                            {
                                if (!double.TryParse(surChargeAmtText, out parsedValue))
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Surcharge Amount"));
                                    HasCriticalError = true;
                                }
                                else
                                {
                                    if (Convert.ToDouble(surChargeAmtText) < 0)
                                    {
                                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Surcharge Amount can't be negative"));
                                        HasCriticalError = true;
                                    }
                                    else
                                        surChargeAmt = parsedValue;
                                }
                            }
                        }
                        // Amount and rate must come together: an amount above 0 needs a rate above
                        // 0, and a zero amount forbids a rate. Example: amount 0 with rate 2 is
                        // rejected, and amount 15 with no rate is rejected too.
                        if (surChargeAmt > 0)
                        {
                            if (surChargeRate <= 0)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Surcharge Amount specified,So Surcharge rate should be specified."));
                                HasCriticalError = true;
                            }
                        }
                        else if (surChargeAmt == 0 && surChargeRate > 0)
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Surcharge Amount  not specified,So Surcharge rate should not be specified."));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// CESS Rate Validation
                        cessRateText = row[indexNo].Trim();
                        // The cess rate follows the surcharge rules: it is optional and is kept
                        // only when strictly between 0 and 100.
                        if (cessRateText.Length > 0)
                        {
                            if (!double.TryParse(cessRateText, out parsedValue))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Cess Rate"));
                                HasCriticalError = true;
                            }
                            else
                            {
                                if (Convert.ToDouble(cessRateText) < 0)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Cess Rate can't be negative"));
                                    HasCriticalError = true;
                                }
                                if (Convert.ToDouble(cessRateText) >= 100)
                                {
                                    HasCriticalError = true;
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Cess Rate Should be less than 100%"));
                                }
                                if (Convert.ToDouble(cessRateText) > 0 && Convert.ToDouble(cessRateText) < 100)
                                    cessRate = parsedValue;
                            }
                        }
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        //////////////////////// Cess Amount Validation
                        cessAmtText = (Common.ConvertToDouble(row[indexNo].Trim()) / 100).ToString();
                        if (cessAmtText.Length > 0)
                        {
                            if (cessAmtText.Length > 13)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Amount of payment is very big. Check the amount."));
                                HasCriticalError = true;
                            }
                            else
                            {
                                if (!double.TryParse(cessAmtText, out parsedValue))
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Valid Cess Amount"));
                                    HasCriticalError = true;
                                }
                                else
                                {
                                    if (Convert.ToDouble(cessAmtText) < 0)
                                    {
                                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Cess Amount can't be negative"));
                                        HasCriticalError = true;
                                    }
                                    else
                                        cessAmt = parsedValue;
                                }
                            }
                        }
                        // The same pairing rule as for surcharge, applied to cessAmt and cessRate.
                        if (cessAmt > 0)
                        {
                            if (cessRate <= 0)
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Cess Amount specified,So Cess rate should be specified."));
                                HasCriticalError = true;
                            }
                        }
                        else if (cessAmt == 0 && cessRate > 0)
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Cess Amount  not specified,So Cess rate should not be specified."));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// Txn Date Validation
                    if (hasDeduction.ToUpper() == "N")
                    {
                        // The deducted date is required on N lines and uses the same yyyyMMdd to
                        // dd/MM/yyyy rewrite as the paid date.
                        txnDate = row[indexNo].Trim();
                        if (txnDate.Length > 0)
                        {
                            txnDate = TryParseExactFormat(txnDate, "yyyyMMdd") ? DateTime.ParseExact(txnDate, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty;
                            if (!TryParseExactFormat(txnDate, "dd/MM/yyyy"))
                            {
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Tax Deducted date should be in yyyyMMdd format"));
                                HasCriticalError = true;
                            }
                            else
                            {
                                // A date outside the selected quarter is reported first. The
                                // future-date check runs only when that one passes.
                                if (!ValidateDeductedDate(DateTime.ParseExact(txnDate, "dd/MM/yyyy", CultureInfo.InvariantCulture)))
                                {
                                    HasCriticalError = true;
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specified Tax Deducted date should not be that of previous quarter."));
                                }
                                else if (DateTime.ParseExact(txnDate, "dd/MM/yyyy", CultureInfo.InvariantCulture) > DateTime.Now)
                                {
                                    // DateTime.Now includes the time of day, while the parsed date
                                    // falls at midnight, so today's date compares as earlier and
                                    // passes.
                                    HasCriticalError = true;
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Tax Deducted date should not be future date"));
                                }
                            }
                        }
                        else
                        {
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Tax Deducted  Date"));
                        }
                    }
                    indexNo++;

                    //////////////////////// Deduction Reason Validation
                    dedReason = row[indexNo].Trim();
                    if (dedReason.Length > 0)
                    {
                        // Reasons are matched as exact strings after trimming, so "01" does not
                        // count as "1".
                        string[] nonDeductionReasons = { "1", "2", "3", "4" };
                        if (!nonDeductionReasons.Any(reason => reason == dedReason))
                        {
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify valid Non-Deduction Reason."));
                        }
                        else if (sec.ToUpper() == "195" && dedReason == "4")
                        {
                            // Reason 4 is refused only for section 195.
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Non-Deduction Reason specified is applicable only for section 194A"));
                        }
                    }
                    else if (hasDeduction.ToUpper() == "Y")
                    {
                        // A Y line must give a reason. An N line may also give one, and it is
                        // checked in the same way.
                        HasCriticalError = true;
                        errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify Non-Deduction Reason."));
                    }
                    indexNo++;

                    if (hasDeduction.ToUpper() == "N")
                    {
                        // The payment must cover tax plus surcharge plus cess. Example: payment
                        // 1000 with tax 900, surcharge 50 and cess 60 sums to 1010 and is
                        // rejected. The grossedAmount > 0 guard skips lines whose payment already
                        // failed. indexNo now points at the certificate column, so this error is
                        // reported in that column.
                        if (grossedAmount < (taxAmount + surChargeAmt + cessAmt) && grossedAmount > 0)
                        {
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), " Amount of Payment should be greater than Tax Deducted Amount ."));
                        }
                    }

                    //////////////////////// Certificate No Validation
                    certificateNo = row[indexNo].Trim().ToUpper();
                    // The certificate number is checked only when one is given and the reason is
                    // not "2". ValidateCertificateNo returns a message, and a message that is
                    // empty after trimming means the number passed.
                    if (certificateNo.Length > 0 && dedReason != "2")
                    {
                        var valCertiNo = ValidateCertificateNo(certificateNo).Trim();
                        if (valCertiNo.Length > 0)
                        {
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), valCertiNo));
                            HasCriticalError = true;
                        }
                    }
                    indexNo++;

                    //////////////////////// Bank Country Code Validation
                    bankCountryCode = row[indexNo].Trim().ToUpper();
                    // For financial years after 2012, the bank country code is required, and must
                    // appear in bankCountryCodes (trimmed, any case), when the section's formId is
                    // 3; for other forms it is ignored. For 2012 and earlier the code must be left
                    // empty.
                    if (Common.ConvertToInt(selectedFinYear) > 2012)
                    {
                        if (bankCountryCode.Trim().Length > 0)
                        {
                            if (formId == 3)
                            {
                                // FindIndex returns -1 when no code matches after both sides are
                                // trimmed and upper-cased.
                                int itemIndex = bankCountryCodes.FindIndex(c => c.BankCountryCode.Trim().ToUpper() == bankCountryCode.ToUpper().Trim());
                                if (itemIndex == -1)
                                {
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specified Country Code not mapped to NSDL Country Code."));
                                    HasCriticalError = true;
                                }
                            }
                        }
                        else
                        {
                            if (formId == 3)
                            {
                                // The message names the section exactly as it was typed on the
                                // line.
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "For Section " + sec + " Bank Country Code is mandatory."));
                                HasCriticalError = true;
                            }
                        }
                    }
                    else
                    {
                        if (bankCountryCode.Length > 0)
                        {
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Country Code should not be given"));
                        }
                    }
                    indexNo++;

                    //////////////////////// UIN Validation
                    uin = row[indexNo].Trim().ToUpper();
                    // The UIN is checked only for reason "2": it must have exactly 10 characters,
                    // start with G or H, and continue with nine digits. Example: "G123456789"
                    // passes and "G12345678X" fails the pattern. The value is upper-cased first,
                    // so a leading g also passes.
                    if (dedReason == "2")
                    {
                        if (!(uin.Length == 10))
                        {
                            HasCriticalError = true;
                            errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify valid UIN"));
                        }
                        else
                        {
                            if (uin.Substring(0, 1) != "G" && uin.Substring(0, 1) != "H")
                            {
                                HasCriticalError = true;
                                errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify valid UIN"));
                            }
                            else
                            {
                                if (!Regex.IsMatch(uin.Substring(1), "^([0-9]{9})$"))
                                {
                                    HasCriticalError = true;
                                    errors.Add(CreateError(lineNo + 1, (indexNo + 1).ToString(), "Specify valid UIN"));
                                }
                            }
                        }
                    }
                    #endregion #ColValidation

                    // Stores the raw line for the error text file, then clears the flag so that
                    // the next line starts clean. ErrorRowNo therefore ends at 1 plus the number
                    // of failed lines.
                    if (HasCriticalError)
                    {
                        errorLines.Add(allLines[lineNo]);
                        HasCriticalError = false;
                        ErrorRowNo++;
                    }
                }
                WriteLog("After Validation loop");
                WriteLog("Validation Completed");
                _status = "Validation completed..";
                worker.ReportProgress(1);
                // Lines are imported in batches of 10000.
                int counter = 0, maxCount = 10000;

                // HasCriticalError was cleared after every failed line of the loop, so this test
                // does not depend on any single line.
                if (!HasCriticalError)
                {
                    if (!HasError)
                    {
                        // rowNo is cleared, and GetRowNo then supplies a number that is appended
                        // to each line as a new last field. Failed lines are later dropped by
                        // matching that field against the RowNo values in errors, which are lineNo
                        // + 1, so both must count lines the same way.
                        rowNo = 0;
                        allLines = allLines.Select(all => all + "^" + GetRowNo().ToString()).ToArray();
                        if (errors.Count > 0)
                        {
                            // Runs when errors exist. At this point they can only be per-line
                            // errors, because any whole-file error would have skipped the loop.
                            var skipRows = new StringBuilder();
                            foreach (var error in errors)
                            {
                                skipRows.Append("," + error.RowNo);
                            }
                            // Builds a distinct list of failed row numbers. Example: errors at
                            // rows 3, 3 and 7 give ",3,3,7", then "3,3,7", then {3, 7}, and
                            // finally ",3,7".
                            var distinctRows = skipRows.ToString().Substring(1).Split(new[] { ',' }).Distinct();
                            skipRows.Length = 0;
                            foreach (var rowNumber in distinctRows)
                            {
                                skipRows.Append("," + rowNumber);
                            }
                            // Splitting ",3,7" yields "", "3" and "7". A line is kept unless its
                            // appended last field is one of these, so a line ending in "^7" is
                            // dropped.
                            allLines = allLines.Where(line => !skipRows.ToString().Split(',').Contains(line.Split(seperator, StringSplitOptions.None).Last())).ToArray();
                            if (errorLines.Count() > 0)
                            {
                                // The failed raw lines, which do not carry the appended number,
                                // are written next to the uploaded file in a .txt file named after
                                // the Month value of selectedMonth. File.WriteAllLines replaces
                                // any existing file of that name.
                                File.WriteAllLines(Directory.GetParent(filePath) + "\\" + (Month) Common.ConvertToInt(selectedMonth) + ".txt", errorLines.ToArray());
                            }
                        }
                        if (allLines.Count() > 0)
                        {
                            // Batches start at counter 0 and step by 10000 while counter is no
                            // more than the line count. Example: 25000 lines import 0–9999,
                            // 10000–19999 and 20000–24999, and counter 30000 then ends the loop.
                            // With exactly 20000 lines, a last call receives an empty batch.
                            while (counter <= allLines.Count())
                            {
                                // The upper bound shown in the message is capped at the line
                                // count.
                                WriteLog("Importing started for " + (counter + 1) + " to " + (counter + maxCount > allLines.Count() ? allLines.Count() : counter + maxCount) + " records of " + allLines.Count());
                                _status = "Importing started for " + (counter + 1) + " to " + (counter + maxCount > allLines.Count() ? allLines.Count() : counter + maxCount) + " records of " + allLines.Count();
                                worker.ReportProgress(1);
                                // A failed batch sets isValid to false and stops the loop. Batches
                                // already imported stay imported, as nothing here undoes them.
                                if (ImportData(allLines.Skip(counter).Take(maxCount).ToArray()))
                                {
                                    isValid = true;
                                    counter += maxCount;
                                }
                                else
                                {
                                    isValid = false;
                                    break;
                                }
                                WriteLog("Importing started for " + (counter + 1) + " to " + (counter + maxCount > allLines.Count() ? allLines.Count() : counter + maxCount) + " records of " + allLines.Count());
                            }
                            if (isValid)
                            {
                                // Reported only when every batch returned true.
                                WriteLog("Importing successfull for " + allLines.Count() + " records");
                                _status = "Importing successfull for " + allLines.Count() + " records";
                                worker.ReportProgress(1);
                            }
                        }
                        else
                        {
                            // Reached when every line had an error and was filtered out.
                            MessageBox.Show("No records imported");
                        }
                    }
                }
            }

            //Function to GenerateErrorFile
            if (errors.Count > 0)
            {
                // Any collected error, whether from the whole-file checks or the per-line checks,
                // makes the result false, even when the other lines were imported.
                _errorMsg = "Creating Error List...";
                GenerateErrorFile(errors, filePath);
                errors = null;
                isValid = false;
            }
            // True only when no error was collected, the user did not decline the existing-data
            // prompt, and every import batch succeeded.
            return isValid;
        }
    }
}
