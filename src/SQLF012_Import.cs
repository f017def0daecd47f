namespace SeldeNix
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using Jalsano.Framework;
    using Jalsano.TDS.BusinessObjects.Users;
    using Jalsano.TDS.BusinessObjects;
    using Jalsano.TDS.BusinessObjects.Company;

    /// <summary>
    /// Database access for the bulk import.
    /// </summary>
    internal class SQLF012_Import
    {
        #region Class Data Members
        /// <summary>
        /// Private constructor to make the class designed as a singleton.
        /// </summary>
        private SQLF012_Import()
        {
        }
        
        /// <summary>
        /// Field initializers run before the constructor body, so this connection is built from
        /// whatever connectionString holds at construction time. A later SetConnectionString call
        /// does not change it.
        /// </summary>
        private SqlConnection con = new SqlConnection(connectionString);
        /// <summary>
        /// Single Instance of this class which should be shared. 
        /// </summary>
        public static SQLF012_Import bulkImport = null;

        /// <summary>
        /// Static and shared by every helper below. Each call reads it fresh, so
        /// SetConnectionString must run before the first database call, and a new value affects all
        /// later calls.
        /// </summary>
        private static string connectionString = "";
        /// <summary>
        /// Gives a central point of access to the class and its members.
        /// </summary>
        /// <returns></returns>
        public static SQLF012_Import GetInstance()
        {
            // The instance is created lazily on first access. Every caller after that gets the
            // same object.
            if (bulkImport == null)
                bulkImport = new SQLF012_Import();
            return bulkImport;
        }
        /// <summary>
        /// To set the connection string of the Class.
        /// </summary>
        /// <param name="con">Defines the connectionstring for the DB.</param>
        public void SetConnectionString(string con)
        {
            // This writes the static field, so it changes the connection target for all callers,
            // not just this instance.
            connectionString = con;
        }

        //Provider factory used to create the ADO.NET connections and adapters.
        private static readonly string _dataProvider = "System.Data.SqlClient";
        /// <summary>
        /// The factory is resolved once, when the type is initialised. Every connection and adapter
        /// below is therefore a SqlClient object, and BulkInsert relies on that when it casts to
        /// SqlConnection.
        /// </summary>
        private static readonly DbProviderFactory _factory
            = DbProviderFactories.GetFactory(_dataProvider);


        /// <summary>
        /// Populates a DataReader based on the passed in 
        /// stored procedure and parameters.
        /// </summary>
        /// <remarks>
        /// The caller of this method is responsible for 
        /// closing the DataReader (and it's related 
        /// database connection).
        /// </remarks>
        /// <param name="cmd">An initialized DbCommand object</param>
        /// <returns>Returns a typed SqlDataReader instance.</returns>
        public static DbDataReader GetDataReader(DbCommand cmd)
        {
            DbDataReader dr = null;
            //Create your connection.
            DbConnection cn = _factory.CreateConnection();
            cn.ConnectionString = connectionString;
            cmd.Connection = cn;
            cn.Open();
            // The timeout is 600 seconds, which is 10 minutes. It must be set before the command
            // executes to take effect.
            cmd.CommandTimeout = 600;
            // With CloseConnection, closing the returned reader also closes its connection. A
            // caller that never closes the reader leaves the connection open.
            try
            {
                dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                cn.Close();
                throw;
            }
            return dr;
        }

        /// <summary>
        /// Populates and returns a typed DataSet based 
        /// on a passed in stored proc and parameters.
        /// </summary>
        /// <param name="cmd">The DbCommand object containing the 
        /// stored procedure, type and params.</param>
        /// <returns>A typed DataSet</returns>
        public static DataSet GetDataSet(DbCommand cmd)
        {
            // The connection is disposed when the block exits. The DataSet is disconnected, so it
            // stays usable after return.
            using (DbConnection cn = _factory.CreateConnection())
            {
                cn.ConnectionString = connectionString;
                cmd.Connection = cn;
                cn.Open();
                cmd.CommandTimeout = 600;
                //Create your DataAdapter & DataSet objects.
                using (DbDataAdapter da = _factory.CreateDataAdapter())
                {
                    // A stored procedure with several SELECTs fills one table per result set.
                    // Callers below only read Tables[0].
                    DataSet ds = new DataSet();
                    da.SelectCommand = cmd;
                    // The connection is already open here, so Fill leaves it open and the using
                    // block closes it.
                    da.Fill(ds);
                    return ds;
                }
            }
        }

        /// <summary>
        /// Call for the ExecuteScalar method of the DataCommand object.
        /// </summary>
        /// <param name="cmd">The DbCommand object containing the 
        /// stored procedure, type and params.</param>
        /// <returns></returns>
        public static object ExecuteScalar(DbCommand cmd)
        {
            using (DbConnection cn = _factory.CreateConnection())
            {
                cn.ConnectionString = connectionString;
                cmd.Connection = cn;
                cn.Open();
                cmd.CommandTimeout = 600;
                // The scalar is read before the using block disposes the connection. The result is
                // null when no row comes back.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Executes a Non Query using the prepared Command object.
        /// </summary>
        /// <param name="cmd">The DbCommand object containing the 
        /// stored procedure, type and params.</param>
        /// <returns>Returns the Number of record affected by the
        /// Non Query.</returns>
        public static int ExecuteNonQuery(DbCommand cmd)
        {
            using (DbConnection cn = _factory.CreateConnection())
            {
                cn.ConnectionString = connectionString;
                cmd.Connection = cn;
                cn.Open();
                cmd.CommandTimeout = 600;
                // Returns the affected-row count as SQL Server reports it, which can be -1 when
                // the procedure turns off row counts.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// fn used to execute bulk insert to the destination table of data 
        /// from the source table. Should be used for real BULK insertion 
        /// of data.
        /// </summary> 
        /// <param name="table">Datatable with source table data</param>
        /// <param name="destTableName">
        /// Destination table name for to which data is to be inserted.
        /// </param>
        /// <returns>Returns the true on successfull bulk insert.</returns>
        public static bool BulkInsert(DataTable table, string destTableName)
        {
            bool success = false;

            using (SqlConnection con = (SqlConnection)_factory.CreateConnection())
            {
                con.ConnectionString = connectionString;
                con.Open();
                // An empty table skips the copy entirely, yet the method still returns true.
                if (table.Rows.Count > 0)
                {
                    // SqlBulkCopy built from a connection string opens its own connection. It does
                    // not use the connection opened above.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connectionString, SqlBulkCopyOptions.Default))
                    {
                        // The bulk copy timeout is 900 seconds, which is 15 minutes, longer than the
                        // 600-second command timeout used elsewhere.
                        bulkCopy.BulkCopyTimeout = 900;
                        // The name is trimmed and upper-cased, so " tds_import " becomes "TDS_IMPORT".
                        // The destination table must exist under that name.
                        bulkCopy.DestinationTableName = destTableName.Trim().ToUpper();
                        // Columns map by position unless mappings are added, so the DataTable column
                        // order must match the destination table.
                        bulkCopy.WriteToServer(table);
                    }
                }
                // Success is only set after WriteToServer returns. A failure in the copy throws to
                // the caller instead of returning false.
                success = true;
            }
            return success;
        }

        #endregion

        #region Database Operations

        /// <summary>
        /// Gets the details of the User i.e. User Name and Password based on his UserId
        /// </summary>
        /// <param name="userID">User ID of the User</param>
        /// <param name="userName">User Name of the User</param>
        /// <returns>Object of User class</returns>
        public User GetUserDetail(int userID, string userName)
        {
            User user = new User();
            DbCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetSpecificUser"
            };

            // The procedure receives both the id and the name. How they are combined in the lookup
            // is decided on the server.
            SqlParameter[] param = { new SqlParameter("@USERID", userID), new SqlParameter("@USERNAME", userName) };
            cmd.Parameters.AddRange(param);
            DbDataReader reader = GetDataReader(cmd);
            try
            {
                // Only the first row is read. With no row, the caller gets a default-constructed
                // User rather than null.
                if (reader != null && reader.Read())
                    user = GetUserDetailFromReader(reader);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            cmd.Dispose();
            return user;
        }
        /// <summary>
        /// Gets the details of the User i.e. User Name and Password based on his UserId
        /// </summary>
        /// <param name="reader">Will contain the details of the User</param>
        /// <returns>Object of User class</returns>
        protected User GetUserDetailFromReader(DbDataReader reader)
        {
            // Every column named here must be present in the result set, or the indexer throws.
            // Convert.ToInt32 and Convert.ToBoolean throw on DBNull.
            return new User()
            {
                UserID = Convert.ToInt32(reader["USERID"]),
                UserName = reader["USERNAME"].ToString(),
                Password = reader["PASSWORD"].ToString(),
                IsSuperAdmin = Convert.ToBoolean(reader["ISSUPERADMIN"]),
                IsBranchAdmin = Convert.ToBoolean(reader["ISBRANCHADMIN"]),
                IsActive = Convert.ToBoolean(reader["ISACTIVE"]),
                IsChecker = Convert.ToBoolean(reader["ISCHECKER"]),
                IsAuditor = Convert.ToBoolean(reader["ISAUDITOR"]),
                UserBranch = Convert.ToString(reader["UserBranch"]),
                UserBranchID = Convert.ToInt32(reader["UserBranchID"]),
                UserBranchCode = Convert.ToString(reader["BRANCHCODE"]),
                LastLoginTime = Common.ConvertToDateTime(reader["LastLoginTime"])
            };
        }

        //3675-Return DataTable of deductorStateIDs based on Branchcode and q-No
        public DataTable GetDeductorStateIDTable(string branchCode, short quarter)
        {
            using (var cmd = new SqlCommand("USP_TDS_GetDeductorStateID"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCode));
                cmd.Parameters.Add(new SqlParameter("@QUARTER", quarter));
                DataSet ds = GetDataSet(cmd);
                // Only the first result set is returned.
                return ds.Tables[0];
            }
        }


        /// <summary>
        /// To get the Defauklt settings of a company.
        /// </summary>
        /// <returns></returns>
        public DefaultSettings GetDefaultSettings()
        {
            DefaultSettings settings = null;

            SqlCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetDefaultSettings"
            };

            DbDataReader reader = GetDataReader(cmd);

            // Returns null when the procedure yields no row, so callers must check for it.
            if (reader != null && reader.Read())
            {
                settings = GetDefauleSettingsFromReader(reader);
            }
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
            cmd.Dispose();
            return settings;
        }

        /// <summary>
        /// To get the Defauklt settings of a company from reader.
        /// </summary>
        /// <param name="reader">reader - (Input parameter)will have the default settings.</param>
        /// <returns>DefaultSettings object.</returns>
        protected DefaultSettings GetDefauleSettingsFromReader(DbDataReader reader)
        {
            // The integer casts to Status, ModeOfPayment and RoundOff do not check that the number
            // is a defined enum member, so an unknown value passes through unchanged.
            DefaultSettings settings = new DefaultSettings()
            {
                ID = Common.ConvertToInt(reader["ID"]),
                Pan = Common.ConvertToString(reader["PAN"]),
                Status = (Status)(Common.ConvertToInt(reader["STATUS"])),
                DeductorType = Common.ConvertToShort(reader["DEDUCTORTYPE"]),
                ModeOfPayment = (ModeOfPayment)(Common.ConvertToInt(reader["MODEOFPAYMENT"])),
                RoundOff = (RoundOff)(Common.ConvertToInt(reader["ROUNDOFF"])),
                Allow92A92B = Convert.ToBoolean(reader["ALLOW92A92B"]),
                EnableReference = Convert.ToBoolean(reader["ENABLEREFERENCE"]),
                LockQ1 = Convert.ToBoolean(reader["LOCKQ1"]),
                LockQ2 = Convert.ToBoolean(reader["LOCKQ2"]),
                LockQ3 = Convert.ToBoolean(reader["LOCKQ3"]),
                LockQ4 = Convert.ToBoolean(reader["LOCKQ4"]),
                DefaultPan = Common.ConvertToString(reader["DEFAULTPAN"]),
                DefaultPwd = Common.ConvertToString(reader["DEFAULTPWD"])
            };

            return settings;
        }

        /// <summary>
        /// To get the country codes details from DB.
        /// </summary>
        /// <returns>Returns the list of bank country codes.</returns>
        public List<CountryCode> GetAllBankCountryCode()
        {
            SqlCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetAllBankCountryCode"
            };

            DbDataReader reader = GetDataReader(cmd);
            // This reads every row before the reader is closed. Closing the reader also closes its
            // connection through CloseConnection.
            List<CountryCode> list = GetBankCountryCodeCollection(reader);
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
            cmd.Dispose();
            return list;
        }

        /// <summary>
        /// To get country code collection.
        /// </summary>
        /// <param name="dr">reader object to read country code details.</param>
        /// <returns>List of CountryCode instances.</returns>
        public virtual List<CountryCode> GetBankCountryCodeCollection(DbDataReader dr)
        {
            List<CountryCode> list = new List<CountryCode>();

            // Unlike the other collection readers, this one does not check for null, so it needs a
            // non-null reader.
            while (dr.Read())
            {
                list.Add(GetBankCountryFromReader(dr));
            }
            return list;
        }

        /// <summary>
        /// To get country code object from reader instance.
        /// </summary>
        /// <param name="dr">reader object to read country code details.</param>
        /// <returns>Returns country code object.</returns>
        public virtual CountryCode GetBankCountryFromReader(DbDataReader dr)
        {
            CountryCode details = new CountryCode()
            {
                BankCountryID = Convert.ToInt32(dr["BANKCOUNTRYID"]),
                CountryID = Convert.ToInt32(dr["COUNTRYID"]),
                BankCountryCode = Convert.ToString(dr["BANKCOUNTRYCODE"]),
                BankCountryName = Convert.ToString(dr["BANKCOUNTRYNAME"]),
            };
            return details;
        }

        #region Form24Q

        /// <summary>
        /// To get all the tax sections details.
        /// </summary>
        /// <returns></returns>
        public List<TaxSections> GetTaxSections()
        {
            SqlCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetAllTaxSections"
            };

            DbDataReader reader = GetDataReader(cmd);
            List<TaxSections> TaxSectionsList = GetTaxSectionsCollection(reader);
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
            cmd.Dispose();
            return TaxSectionsList;
        }

        /// <summary>
        /// To get the Tax Section Collection.
        /// </summary>
        /// <returns>Gets tax section related data read row by row from the reader.</returns>
        protected virtual List<TaxSections> GetTaxSectionsCollection(DbDataReader reader)
        {
            List<TaxSections> taxSectionDetails = new List<TaxSections>();
            // A null reader yields an empty list, not null.
            if (reader != null)
            {
                while (reader.Read())
                {
                    taxSectionDetails.Add(GetTaxSectionDetailFromReader(reader));
                }
            }
            return taxSectionDetails;
        }

        /// <summary>
        /// To get the Tax Section collection using DataReader.
        /// </summary>
        /// <param name="reader">used to read tax section's related data using datareader</param>
        /// <returns>Returns TaxSection class object with tax section details.</returns>
        protected virtual TaxSections GetTaxSectionDetailFromReader(DbDataReader reader)
        {

            TaxSections taxsecDetails = new TaxSections()
            {
                SectionId = Common.ConvertToInt(reader["SECTIONID"]),
                SectionName = Convert.ToString(reader["SECTIONNAME"]),
                TaxName = Convert.ToString(reader["TAXNAME"]),
                Description = Convert.ToString(reader["DESCRIPTION"]),
                FormType = (FormType)Convert.ToInt16(reader["FORMID"])
            };

            return taxsecDetails;
        }
        #endregion

        //3440 branch table datatable for export with branch details
        /// <summary>
        /// To return the details of all the branches
        /// </summary>
        /// <returns></returns>
        public DataTable BranchTable()
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetBranchCodesForImport"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                DataSet ds = GetDataSet(cmd);
                // Disposing the command does not affect the returned table, because it is already
                // detached from the connection.
                return ds.Tables[0];
            }
        }


        /// <summary>
        /// To return the deductee ids with name and pan of the given branches.
        /// </summary>
        /// <param name="branchCodes">string to give branch codes.</param>
        /// <param name="isDeductee">boolean type - the value is true if deductee else payee.</param>
        /// <returns>DataTable value.</returns>
        public DataTable GetDeducteeIDBasedonNamePan(string branchCodes, bool isDeductee)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetDeducteeIDBasedonNamePanFENNORIX"))
            {
                // Several branch codes go in as a single string argument. Splitting it is left to
                // the procedure.
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
                cmd.Parameters.Add(new SqlParameter("@ISDEDUCTEE", isDeductee));
                cmd.CommandType = CommandType.StoredProcedure;
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// To return the deductee ids with name and pan of the given branches and pans.
        /// </summary>
        /// <param name="branchCodes">string to give branch codes.</param>
        /// <param name="panString">string to give pans.</param>
        /// <param name="isDeductee">boolean type - the value is true if deductee else payee.</param>
        /// <returns>DataTable value.</returns>
        public DataTable GetDeducteeIDBasedonNamePanAndbranch(string branchCodes, string panString, bool isDeductee)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetDeducteeIDBasedonNamePanAndbranchFENNORIX"))
            {
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
                // The PAN list is passed as one string in the same way as the branch codes.
                cmd.Parameters.Add(new SqlParameter("@PANSTRING", panString));
                cmd.Parameters.Add(new SqlParameter("@ISDEDUCTEE", isDeductee));
                cmd.CommandType = CommandType.StoredProcedure;
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }
        /// <summary>
        /// To get all the States.
        /// </summary>
        /// <returns>List of StateDetails</returns>
        public List<State> GetStates()
        {
            DbCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetStates"
            };

            DbDataReader reader = GetDataReader(cmd);
            List<State> list = GetStates(reader);
            if (reader != null)
                reader.Close();
            reader.Dispose();

            cmd.Dispose();
            return list;
        }
        /// <summary>
        /// To get the States
        /// </summary>
        /// <param name="reader">reader - (Input parameter)will have the state details.</param>
        /// <returns>Returns a List of State class object.</returns>
        protected virtual List<State> GetStates(DbDataReader reader)
        {
            List<State> list = new List<State>();
            // A null reader yields an empty list.
            if (reader != null)
            {
                while (reader.Read())
                {
                    list.Add(GetStateDetailFromReader(reader));
                }
            }
            return list;
        }
        /// <summary>
        /// To get  StateDetails from SQL DataReader.
        /// </summary>
        /// <param name="reader">reader - (Input parameter)will have StateDetails object.</param>
        /// <returns>StateDetails.</returns>
        protected virtual State GetStateDetailFromReader(DbDataReader reader)
        {
            State stateDetails = new State()
            {
                StateID = Convert.ToInt32(reader["STATEID"]),
                StateName = Convert.ToString(reader["STATENAME"]),
                EPayStateName = Convert.ToString(reader["EPAYSTATE"]),

            };
            return stateDetails;
        }

        /// <summary>
        /// To return the max pan ref of all deductees without filtering by branch
        /// </summary>
        /// <returns>datatable with data of non employee pan reference no.</returns>
        public DataTable GetNonEmployeeMaxPanReference()
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetAllNonEmployeePanReference"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// To return the max pan ref of all deductees
        /// </summary>
        /// <returns>datatable with data of non employee pan reference no.</returns>
        public DataTable GetAllNonEmployeePanReferenceBasedOnBranch(string branchCodes)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetAllNonEmployeePanReferenceBasedOnBranch"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// To return all the deductees ids corresponding to names with pans
        /// </summary>
        /// <returns>datatable with data of deductee ids</returns>
        public DataTable GetExistingDeducteesBasedonNamePan(string branchCodes, string names, string pans)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetAllDeducteeIDsBasedonNamePan"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
                // Names and PANs are sent as two separate strings. Any pairing between them is up
                // to the procedure.
                cmd.Parameters.Add(new SqlParameter("@NAMES", names));
                cmd.Parameters.Add(new SqlParameter("@PANS", pans));
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }


        /// <summary>
        /// To update the F007 details of the old deductees
        /// </summary>
        /// <returns>true if the update succeeded</returns>
        public bool UpdateExistingDeducteesF007(DataTable srcTable, DataTable destTable)
        {
            // Stays true unless any step inside the transaction throws.
            bool isSuccess = true;

            SqlTransaction myTransaction;
            SqlConnection con = new SqlConnection(connectionString);
            con.Open();
            // Every update row runs in this one transaction, so a failure in any row undoes them
            // all.
            myTransaction = con.BeginTransaction();
            try
            {

                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.UpdateCommand = new SqlCommand("USP_TDS_UpdateExistingDeducteesF007", con);
                // The command must be enlisted in the transaction. SqlClient rejects a command on
                // a connection that has a pending local transaction unless the command is enlisted
                // in it.
                dataAdapter.UpdateCommand.Transaction = myTransaction;
                dataAdapter.UpdateCommand.CommandType = CommandType.StoredProcedure;
                SqlParameter param = dataAdapter.UpdateCommand.Parameters.Add("@DEDUCTEEID", SqlDbType.Int);

                param.SourceColumn = "DEDUCTEEID";

                SqlParameter nameParam = dataAdapter.UpdateCommand.Parameters.Add("@NAME", SqlDbType.VarChar);
                nameParam.SourceColumn = "NAME";

                SqlParameter panParam = dataAdapter.UpdateCommand.Parameters.Add("@PAN", SqlDbType.VarChar);
                panParam.SourceColumn = "PAN";

                SqlParameter panrefParam = dataAdapter.UpdateCommand.Parameters.Add("@PANREFERENCE", SqlDbType.VarChar);
                panrefParam.SourceColumn = "PANREFERENCE";

                SqlParameter add1Param = dataAdapter.UpdateCommand.Parameters.Add("@ADDRESS1", SqlDbType.VarChar);
                add1Param.SourceColumn = "ADDRESS1";

                SqlParameter add2Param = dataAdapter.UpdateCommand.Parameters.Add("@ADDRESS2", SqlDbType.VarChar);
                add2Param.SourceColumn = "ADDRESS2";

                SqlParameter add3Param = dataAdapter.UpdateCommand.Parameters.Add("@ADDRESS3", SqlDbType.VarChar);
                add3Param.SourceColumn = "ADDRESS3";

                SqlParameter add4Param = dataAdapter.UpdateCommand.Parameters.Add("@ADDRESS4", SqlDbType.VarChar);
                add4Param.SourceColumn = "ADDRESS4";

                SqlParameter add5Param = dataAdapter.UpdateCommand.Parameters.Add("@ADDRESS5", SqlDbType.VarChar);
                add5Param.SourceColumn = "ADDRESS5";

                SqlParameter pincodeParam = dataAdapter.UpdateCommand.Parameters.Add("@PINCODE", SqlDbType.VarChar);
                pincodeParam.SourceColumn = "PINCODE";

                SqlParameter stateidParam = dataAdapter.UpdateCommand.Parameters.Add("@STATEID", SqlDbType.Int);
                stateidParam.SourceColumn = "STATEID";

                SqlParameter codeParam = dataAdapter.UpdateCommand.Parameters.Add("@CODE", SqlDbType.TinyInt);
                // @CODE is TinyInt, so DEDUCTEECODE values must fall in 0 to 255.
                codeParam.SourceColumn = "DEDUCTEECODE";

                // The id is taken from the original row version, so the procedure finds the row by
                // the key as it was loaded, even if the current value differs.
                param.SourceVersion = DataRowVersion.Original;

                // This loop compares every source row with every destination row. For 1,000 rows
                // on each side that is up to 1,000,000 comparisons.
                foreach (DataRow entryRow in srcTable.Rows)
                {
                    foreach (DataRow deductee in destTable.Rows)
                    {
                        // Both ids go through Convert.ToInt32, so a DBNull id in either table
                        // throws and the whole update rolls back.
                        if (Convert.ToInt32(deductee["DEDUCTEEID"]) == Convert.ToInt32(entryRow["DEDUCTEEID"]))
                        {
                            // Assigning a column marks the row Modified even when the value is
                            // unchanged. That is what makes the adapter send it.
                            deductee["NAME"] = entryRow["Name"].ToString();
                            deductee["PAN"] = entryRow["PAN"].ToString();
                            deductee["PANREFERENCE"] = entryRow["REFERENCENO"].ToString();
                            deductee["ADDRESS1"] = entryRow["ADDRESS1"].ToString();
                            deductee["ADDRESS2"] = entryRow["ADDRESS2"].ToString();
                            deductee["ADDRESS3"] = entryRow["ADDRESS3"].ToString();
                            deductee["ADDRESS4"] = entryRow["ADDRESS4"].ToString();
                            // The source column CITY is stored in ADDRESS5.
                            deductee["ADDRESS5"] = entryRow["CITY"].ToString();
                            deductee["PINCODE"] = entryRow["PINCODE"].ToString();
                            deductee["STATEID"] = Convert.ToInt32(entryRow["STATECODE"]);
                            deductee["DEDUCTEECODE"] = Convert.ToInt32(entryRow["DEDUCTEECODE"]);
                            // Only the first destination row with a matching id is updated. If a
                            // source id appears twice, the later source row's values win.
                            break;
                        }
                    }
                }

                // Update sends only rows whose state is Modified. Rows in srcTable with no
                // matching id change nothing. Only an UpdateCommand is set, so any added or
                // deleted rows in destTable make Update throw, which rolls back the transaction.
                dataAdapter.Update(destTable);

                destTable = null; srcTable = null;
                myTransaction.Commit();
            }
            catch (Exception)
            {
                // The exception is not rethrown. The caller only sees false, and every row sent
                // within the transaction is rolled back.
                isSuccess = false;
                myTransaction.Rollback();
            }
            finally
            {
                if (con != null)
                {
                    // Close and Dispose run only while the connection is open.
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
            }
            // True means every modified row was sent and committed.
            return isSuccess;
        }


        /// <summary>
        /// To return the serial no cf old - new import
        /// </summary>
        /// <returns>the serial no for old - new import</returns>
        public DataTable SerialNoTable(string branchCode)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetNonEmpMaxSrNo"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCode));
                DataSet ds = GetDataSet(cmd);
                return ds.Tables[0];
            }
        }


        public DataTable GetTextFilesDeductionSerialNo(string branchCodes, int quarter)
        {
            DbCommand cmd = new SqlCommand()
            {
                CommandText = "USP_TDS_GetTextFilesDeductionSerialNo",
                CommandType = CommandType.StoredProcedure
            };

            cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
            cmd.Parameters.Add(new SqlParameter("@QUARTER", quarter));

            DataSet dSet = GetDataSet(cmd);
            // Only the first result set is returned.
            return dSet.Tables[0];
        }




        /// <summary>
        /// To get the details of all the branches for import.
        /// </summary>
        /// <returns>List of UserBranch objects.</returns>
        public List<UserBranch> GetAllBranchesForImport()
        {
            List<UserBranch> branchList = new List<UserBranch>();
            SqlCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetCompanyBranchforExcel"
            };

            DbDataReader reader = GetDataReader(cmd);

            //Loop through the reader - until unit details are read from the reader.
            while (reader.Read())
            {
                // A DBNull PARENTBRANCHID maps to -1, as in GetCompanyBranchesFromReader.
                branchList.Add(new UserBranch
                {
                    BranchID = Convert.ToInt32(reader["BRANCHID"]),
                    BranchName = Convert.ToString(reader["BRANCHNAME"]),
                    BranchCode = Convert.ToString(reader["BRANCHCODE"]),
                    ParentBranchID = (reader["PARENTBRANCHID"] != DBNull.Value) ? Convert.ToInt32(reader["PARENTBRANCHID"]) : -1,
                    IsZonalOffice = Convert.ToBoolean(reader["ISZORO"]),
                });
            }
            // Closing the reader also closes the connection opened in GetDataReader.
            reader.Close();
            return branchList;
        }

        /// <summary>
        /// To return a list of branch codes by passing branch codes and qno as string parameter
        /// </summary>
        /// <param name="branchCode">string to hold branch codes with separated with a comma</param>
        /// <param name="quarter">short type - hold q no</param>
        /// <returns>list of string -  holding the branch codes of the deductors of selected q and under selected branches</returns>
        public List<string> BranchDeductorList(string branchCode, short quarter)
        {
            using (DbCommand cmd = new SqlCommand("USP_TDS_GetDeductorIDAndBranchCode"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCode));
                cmd.Parameters.Add(new SqlParameter("@QUARTER", quarter));
                DbDataReader reader = GetDataReader(cmd);
                List<string> ids = new List<string>();
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        // Codes are added in reader order, and duplicates are kept as they come.
                        ids.Add(reader["BRANCHCODE"].ToString());
                    }
                    // The connection closes together with the reader through CloseConnection.
                    reader.Close();
                }
                return ids;
            }
        }


        //3900
        /// <summary>
        /// To get the deduction count of all branches
        /// </summary>
        /// <param name="branchCodes">string - branchcodes seperared by ','</param>
        /// <param name="month">int type - month</param>
        public DataTable GetDeductionCount(string branchCodes, int month)
        {
            DbCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetDeductionsCountF007"
            };
            cmd.Parameters.Add(new SqlParameter("@BRANCHCODES", branchCodes));
            cmd.Parameters.Add(new SqlParameter("@QUARTER", month));
            DataSet ds = GetDataSet(cmd);
            return ds.Tables[0];
        }






        /// <summary>
        /// This reads every company branch, and the result can be null.
        /// </summary>
        public List<CompanyBranch> GetCompanyBranchesDetail()
        {
            List<CompanyBranch> branches = null;

            DbCommand cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "USP_TDS_GetCompanyBranch"
            };

            DbDataReader reader = GetDataReader(cmd);

            branches = GetCompanyBranchesFromReader(reader);

            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }
            cmd.Dispose();
            return branches;
        }

        protected List<CompanyBranch> GetCompanyBranchesFromReader(DbDataReader reader)
        {
            //Set the necessary flags and default values
            List<CompanyBranch> branches = null;

            // A null reader gives null, not an empty list.
            if (reader != null)
            {
                branches = new List<CompanyBranch>();

                //Loop through the reader - until unit details are read from the reader.
                while (reader.Read())
                {
                    CompanyBranch branch = new CompanyBranch()
                    {
                        ID = Convert.ToInt32(reader["BRANCHID"]),
                        Name = reader["BRANCHNAME"].ToString(),
                        BaseID = Convert.ToInt32(reader["BASEID"]),
                        ParentBaseID = Convert.ToString(reader["PARENTBASEID"]),
                        Code = reader["BRANCHCODE"].ToString(),
                        ParentID = (reader["PARENTBRANCHID"] != DBNull.Value) ? Convert.ToInt32(reader["PARENTBRANCHID"]) : -1,
                        IsZonalOffice = Convert.ToBoolean(reader["ISZORO"]),
                        ExcludeChallanPay = Convert.ToBoolean(reader["NOCHALLANPAY"]),
                        EmailAddress = Convert.ToString(reader["EMAILADDRESS"]),

                    };
                    //Add the company to the collection.
                    branches.Add(branch);
                }
            }

            //Set the out parameters and return the required values
            return branches;
        }
        /// <summary>
        /// The month is passed straight to the procedure, and no row count or result is read back.
        /// </summary>
        public void UpdateBGLIDForZeroTDS(int month)
        {
            DbCommand cmd = new SqlCommand()
            {
                CommandText = "USP_TDS_UPDATEBGLIDFORZEROTDS",
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.Add(new SqlParameter("@MONTH", month));
            ExecuteNonQuery(cmd);
        }

        #endregion
    }
}
