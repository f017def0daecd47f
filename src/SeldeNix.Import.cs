/*
 * Imports caret-separated payment lines into the database in stages, inside the form class. The
 * distinct branch codes and tax IDs in the lines are joined into comma-separated strings, and
 * every later lookup reuses them. The file's payees are split into those already stored and those
 * not. Stored payees are rewritten through an update call and new payees are bulk inserted. The
 * payees are then read back to get their IDs before the non-employee rows and the deduction detail
 * rows are built and inserted. Form fields such as branchTable, stateList and the serial counters
 * are set or reset here as state of the form instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Jalsano.TDS.BusinessObjects;
using Jalsano.Framework;
using Ionic.Zip;

namespace SeldeNix
{
    public partial class SeldeNix : Form
    {
        /// <summary>
        /// Returns true when every stage reports success. A failed update of stored payees returns
        /// false at once. A failed bulk insert only sets the result to false, and the later stages
        /// still run. Any exception shows its message and yields false.
        /// </summary>
        private bool ImportData(string[] allLines)
        {
            bool returnValue = true;
            // An empty array counts as success, and no lookup or write is made.
            if (allLines.Length == 0)
                return true;
            // Fields used by position: 0 branch, 1 section (gives the form), 2 name, 3 tax ID,
            // 4 payee code, 5-8 address, 9 city, 10 state, 11 pin, 12 amount in paise, 27 the row
            // number HasValidData appends. A line with fewer fields throws IndexOutOfRange and
            // ends up in the catch.
            string[] seperator = { "^" };

            List<CountryCode> bankCountryCodes = bulkImp.GetAllBankCountryCode();
            // FORM13 sections are dropped, so a line naming such a section maps to no form and
            // later produces no deduction row. FormType is cast to int so it can be compared with
            // the form IDs 2 and 3 used further down.
            List<TaxSections> sections = bulkImp.GetTaxSections();
            var sectionList =
            (from tax in sections
             where tax.FormType != FormType.FORM13
             select new { SectionId = tax.SectionId, SectionName = tax.SectionName, FormType = (int)tax.FormType }).ToList();

            try
            {
                // branchTable is a form field. The inner joins on it below drop any payee whose
                // branch code has no row in it.
                branchTable = bulkImp.BranchTable();
                // Distinct on the anonymous type compares by value, so each branch code appears
                // once. Case is kept, so "b1" and "B1" stay as two entries.
                var incomingBranchReference = (from str in allLines
                                               select new
                                               {
                                                   BranchCode = str.Split(seperator, StringSplitOptions.None)[0].Trim()
                                               }).ToList().Distinct();
                // These tax IDs are only trimmed and uppercased; StoredPan is not applied to them,
                // unlike the Branch lists built below.
                var panReference = (from str in allLines
                                    where str != null
                                    select new { PanName = str.Split(seperator, StringSplitOptions.None)[3].Trim().ToUpper() }).Distinct().ToList();
                // Builds "B1,B2," with a trailing comma. Each use below strips the last comma and
                // passes "B1,B2".
                var branchconcatstr = "";
                foreach (var incomingbranch in incomingBranchReference)
                {
                    branchconcatstr = branchconcatstr + incomingbranch.BranchCode + ",";
                }

                // Builds ",P1,P2" with the comma in front, so the string passed on keeps its
                // leading comma. A trailing comma appears only when the last tax ID is blank.
                var panconcatstr = "";
                foreach (var pan in panReference)
                {
                    panconcatstr = panconcatstr + "," + pan.PanName;
                }

                panReference = null;

                // Reads the stored payees for these branches and tax IDs, with the last argument
                // true; the later reads pass false. The result drives the stored/new split and
                // supplies DEDUCTEEID for stored payees.
                DataTable dtExistingDid = bulkImp.GetDeducteeIDBasedonNamePanAndbranch(
                    branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr, panconcatstr.EndsWith(",") ? panconcatstr.Remove(panconcatstr.Length - 1) : panconcatstr, true);

                // Distinct here, and Except and Intersect below, use Branch's own equality, so the
                // fields that make two payees equal depend on that class.
                var qryBranch = from str in allLines
                                select new Branch
                                {
                                    Name = str.Split(seperator, StringSplitOptions.None)[2].Trim().ToUpper(),
                                    Pan = StoredPan(str.Split(seperator, StringSplitOptions.None)[3].Trim().ToUpper()),
                                    BranchCode = str.Split(seperator, StringSplitOptions.None)[0].Trim()
                                };
                var distinctBranch = qryBranch.ToList().Distinct();

                // Stored names and tax IDs are trimmed and uppercased the same way as the file's
                // values, so the two sides can compare equal. Branch codes are only trimmed on
                // both sides.
                var ddlist = (from db in dtExistingDid.AsEnumerable()
                              select new Branch
                              {
                                  Name = db.Field<string>("NAME").Trim().ToUpper(),
                                  Pan = db.Field<string>("PAN").Trim().ToUpper(),
                                  BranchCode = db.Field<string>("BRANCHCODE").Trim()
                              }).ToList();

                // Remainbranch holds the file's payees that are not stored yet, and matchedbranch
                // holds those that are. Both are deferred queries that keep a reference to the
                // list they were given, so setting the ddlist variable to null does not change
                // them. They run again each time they are enumerated; Remainbranch is enumerated
                // twice further on.
                var Remainbranch = (from list in distinctBranch
                                    select list).Except(ddlist);
                var matchedbranch = (from list in distinctBranch
                                     select list).Intersect(ddlist);

                ddlist = null;

                // The stored-payee update runs only when at least one file payee is already
                // stored. The new-payee stages after this block run either way.
                if (matchedbranch.Count() > 0)
                {

                    var empDistBranch = (from l in matchedbranch
                                         select new
                                         {
                                             Name = l.Name,
                                             Pan = l.Pan,
                                             BranchCode = l.BranchCode
                                         }).ToList().OrderBy(item => item.BranchCode);
                    // Advanced inside the select below, so stored payees get SLNO 1, 2, 3 in join
                    // output order. ToList runs that query once, so numbers are not handed out
                    // twice.
                    var empstartBranch = 0;
                    // Tax IDs that fail the PAN check become "PANINVALID" here, as they are
                    // stored, so matching later on uses the replaced value. A blank state field
                    // gives state 0.
                    var distincts = (from str in allLines
                                     select new
                                     {
                                         // SlNo is the row number, so every line stays distinct.
                                         // Distinct here removes a line only if it repeats
                                         // exactly, row number included.
                                         SlNo = Convert.ToInt32(str.Split(seperator, StringSplitOptions.None)[27]),
                                         BranchCode = str.Split(seperator, StringSplitOptions.None)[0].Trim(),
                                         ReferenceNo = string.Empty,
                                         Name = str.Split(seperator, StringSplitOptions.None)[2].Trim().ToUpper(),
                                         Pan = StoredPan(str.Split(seperator, StringSplitOptions.None)[3].Trim().ToUpper()),
                                         Address1 = str.Split(seperator, StringSplitOptions.None)[5].Trim(),
                                         Address2 = str.Split(seperator, StringSplitOptions.None)[6].Trim(),
                                         Address3 = str.Split(seperator, StringSplitOptions.None)[7].Trim(),
                                         Address4 = str.Split(seperator, StringSplitOptions.None)[8].Trim(),
                                         City = str.Split(seperator, StringSplitOptions.None)[9].Trim(),
                                         DeducteeCode = str.Split(seperator, StringSplitOptions.None)[4].Trim(),
                                         StateCode = Common.ConvertToInt(str.Split(seperator, StringSplitOptions.None)[10].Trim()),
                                         PinCode = str.Split(seperator, StringSplitOptions.None)[11].Trim()
                                     }).Distinct().ToList().OrderBy(item => item.BranchCode);

                    // Groups rows by branch, name and tax ID and keeps the highest row number of
                    // each group. A payee on rows 4 and 9 keeps 9.
                    var BranchSlNo = (from DistinctDed in distincts
                                      group DistinctDed by new
                                      {
                                          DistinctDed.BranchCode,
                                          DistinctDed.Name,
                                          DistinctDed.Pan,

                                      } into SlList
                                      let SlNo = SlList.Max(item => item.SlNo)
                                      select new
                                      {
                                          BranchCode = SlList.Key.BranchCode,
                                          Pan = SlList.Key.Pan,
                                          Name = SlList.Key.Name,
                                          Deducteecode = SlList.Max(item => item.DeducteeCode),
                                          SlNo = SlNo
                                      }).ToList().OrderBy(item => item.BranchCode);
                    // Joining on that row number keeps one row per payee, the one furthest down
                    // the file. Its address, city, state, pin and payee code are the ones used.
                    // With rows 4 and 9, the details on row 9 are used.
                    var finalExistingDedList = ((from distinct in distincts
                                                 join add in BranchSlNo on (distinct.SlNo) equals (add.SlNo)
                                                 select new
                                                 {
                                                     BranchCode = distinct.BranchCode,
                                                     ReferenceNo = distinct.ReferenceNo,
                                                     Name = distinct.Name,
                                                     Pan = distinct.Pan,
                                                     Address1 = distinct.Address1,
                                                     Address2 = distinct.Address2,
                                                     Address3 = distinct.Address3,
                                                     Address4 = distinct.Address4,
                                                     City = distinct.City,
                                                     StateCode = distinct.StateCode,
                                                     PinCode = distinct.PinCode,
                                                     DedcteeCode = distinct.DeducteeCode
                                                 }).OrderBy(item => item.BranchCode)).ToList();
                    BranchSlNo = null;

                    // stateList is a form field. It is read again in the new-payee stage.
                    stateList = bulkImp.GetStates();
                    // Only its distinct branch codes are used, as a filter. A branch with no rows
                    // here contributes no payees to the update.
                    DataTable dtBranchDeductees = bulkImp.GetAllNonEmployeePanReferenceBasedOnBranch(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr);

                    // The reference table is cut to one row per branch code, so joining on branch
                    // code alone gives each payee once.
                    var existingDedList = (from remain in empDistBranch
                                           join ded in dtExistingDid.AsEnumerable() on new { BranchCode = remain.BranchCode.ToUpper(), Name = remain.Name.ToUpper(), Pan = remain.Pan.ToUpper() } equals new { BranchCode = ded.Field<string>("BranchCode").ToUpper(), Name = ded.Field<string>("NAME").Trim().ToUpper(), Pan = ded.Field<string>("PAN").Trim().ToUpper() }
                                           join dist in finalExistingDedList on new { BranchCode = remain.BranchCode.ToUpper(), Name = remain.Name.ToUpper(), Pan = remain.Pan.ToUpper() } equals new { BranchCode = dist.BranchCode.ToUpper(), Name = dist.Name.ToUpper(), Pan = dist.Pan.ToUpper() }
                                           join branchid in branchTable.AsEnumerable() on new { BranchCode = remain.BranchCode } equals new { BranchCode = branchid.Field<string>("BRANCHCODE") }
                                           join PanRef in dtBranchDeductees.DefaultView.ToTable(true, "BRANCHCODE").AsEnumerable() on new { BranchCode = remain.BranchCode } equals new { BranchCode = PanRef.Field<string>("BRANCHCODE") }
                                           let isValidPan = dist.Pan.Trim() == "PANNOTAVBL" || dist.Pan.Trim() == "PANAPPLIED" || string.IsNullOrEmpty(ValidatePAN(dist.Pan.Trim()))
                                           select new
                                           {
                                               // PANNOTAVBL and PANAPPLIED are kept, as is any
                                               // value for which ValidatePAN returns an empty
                                               // result. Anything else is written as PANINVALID. If
                                               // the stored-payee table holds two rows for the same
                                               // branch, name and ID, the payee appears twice.
                                               SLNO = ++empstartBranch,
                                               DEDUCTEEID = ded.Field<int>("DEDUCTEEID"),
                                               NAME = dist.Name,
                                               PAN = isValidPan ? dist.Pan.Trim() : "PANINVALID",
                                               ADDRESS1 = dist.Address1,
                                               ADDRESS2 = dist.Address2,
                                               ADDRESS3 = dist.Address3,
                                               ADDRESS4 = dist.Address4,
                                               CITY = dist.City,
                                               REFERENCENO = dist.ReferenceNo,
                                               STATECODE = dist.StateCode,
                                               PINCODE = dist.PinCode,
                                               BRANCHCODE = dist.BranchCode,
                                               DEDUCTEECODE = dist.DedcteeCode
                                           }).ToList();
                    // These form counters are reset here and again after the payee insert. Each
                    // import therefore starts them from the same values instead of whatever a
                    // previous call left.
                    spanReference = 0;
                    sPanBranchCode = 0;
                    serialno = 0;
                    dedserialNo = 0;
                    dedsNoBranchCode = "0";
                    dedformid = 0;
                    bsrcode = "";
                    // Names and tax IDs are taken as they will be written, PANINVALID included,
                    // and are comma-joined without quoting for the lookup of stored rows to
                    // revise.
                    var deducteeNames = string.Join(",", ((from item in existingDedList select item.NAME).Distinct()).ToArray());
                    var deducteePans = string.Join(",", ((from item in existingDedList select item.PAN).Distinct()).ToArray());
                    var inclauseBranchcode = branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr;
                    DataTable dtrevisedDed = bulkImp.GetExistingDeducteesBasedonNamePan(inclauseBranchcode, deducteeNames, deducteePans);
                    #region Existing deductees
                    // The update receives the new values together with the stored rows found for
                    // the same names and IDs.
                    DataTable nullDedDetail = ToNullDataTable(existingDedList);
                    // A false result ends the import before any insert and returns false.
                    if (!bulkImp.UpdateExistingDeducteesF007(nullDedDetail, dtrevisedDed))
                    {
                        returnValue = false;
                        return returnValue;

                    }
                    #endregion

                }
                // Same projection as for stored payees, but for payees not yet stored, ordered by
                // branch code.
                var notmatchedBranch = (from b in Remainbranch
                                        select new
                                        {
                                            Name = b.Name,
                                            Pan = b.Pan,
                                            BranchCode = b.BranchCode
                                        }).ToList().OrderBy(item => item.BranchCode);
                // Numbers new payees 1, 2, 3 as rows come out of the query below.
                int deducteeSlNo = 0;
                // Built from every line, stored payees included. The join with notmatchedBranch
                // below keeps only the new ones.
                var distinctLines = (from str in allLines
                                     select new
                                     {
                                         SlNo = Convert.ToInt32(str.Split(seperator, StringSplitOptions.None)[27]),
                                         BranchCode = str.Split(seperator, StringSplitOptions.None)[0].Trim(),
                                         ReferenceNo = string.Empty,
                                         Name = str.Split(seperator, StringSplitOptions.None)[2].Trim().ToUpper(),
                                         Pan = StoredPan(str.Split(seperator, StringSplitOptions.None)[3].Trim().ToUpper()),
                                         Address1 = str.Split(seperator, StringSplitOptions.None)[5].Trim(),
                                         Address2 = str.Split(seperator, StringSplitOptions.None)[6].Trim(),
                                         Address3 = str.Split(seperator, StringSplitOptions.None)[7].Trim(),
                                         Address4 = str.Split(seperator, StringSplitOptions.None)[8].Trim(),
                                         City = str.Split(seperator, StringSplitOptions.None)[9].Trim(),
                                         DeducteeCode = str.Split(seperator, StringSplitOptions.None)[4].Trim(),
                                         StateCode = Common.ConvertToInt(str.Split(seperator, StringSplitOptions.None)[10].Trim()),
                                         PinCode = str.Split(seperator, StringSplitOptions.None)[11].Trim()
                                     }).Distinct().ToList().OrderBy(item => item.BranchCode);
                // Same rule as for stored payees: one group per branch, name and tax ID, keeping
                // the highest row number.
                var data = (from DistinctDed in distinctLines
                            group DistinctDed by new
                            {
                                DistinctDed.BranchCode,
                                DistinctDed.Name,
                                DistinctDed.Pan,

                            } into SlList
                            let SlNo = SlList.Max(item => item.SlNo)
                            select new
                            {
                                BranchCode = SlList.Key.BranchCode,
                                Name = SlList.Key.Name,
                                Pan = SlList.Key.Pan,
                                Deducteecode = SlList.Max(item => item.DeducteeCode),
                                SlNo = SlNo
                            }).ToList().OrderBy(item => item.BranchCode);

                // Joining on that row number keeps the last line of each new payee in the file,
                // which supplies its address and payee code.
                var finalNotExistingDedList = ((from distinct in distinctLines
                                                join add in data on distinct.SlNo equals add.SlNo
                                                select new
                                                {
                                                    BranchCode = distinct.BranchCode,
                                                    ReferenceNo = distinct.ReferenceNo,
                                                    Name = distinct.Name,
                                                    Pan = distinct.Pan,
                                                    Address1 = distinct.Address1,
                                                    Address2 = distinct.Address2,
                                                    Address3 = distinct.Address3,
                                                    Address4 = distinct.Address4,
                                                    City = distinct.City,
                                                    StateCode = distinct.StateCode,
                                                    PinCode = distinct.PinCode,
                                                    DedcteeCode = distinct.DeducteeCode
                                                }).OrderBy(item => item.BranchCode)).ToList();
                data = null;

                // Reads the states and the branch reference table again for the new-payee stage.
                stateList = bulkImp.GetStates();
                DataTable dtBranchDeductee = bulkImp.GetAllNonEmployeePanReferenceBasedOnBranch(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr);

                // Each new payee becomes one DEDUCTEE row with type 1 and location access 1.
                // Payees whose branch code is missing from branchTable, or from the reference
                // table, drop out through the inner joins.
                var newDedList = (from remain in notmatchedBranch
                                  join dist in finalNotExistingDedList on new { BranchCode = remain.BranchCode.ToUpper(), Name = remain.Name.Trim().ToUpper(), Pan = remain.Pan.Trim().ToUpper() } equals new { BranchCode = dist.BranchCode.ToUpper(), Name = dist.Name.Trim().ToUpper(), Pan = dist.Pan.Trim().ToUpper() }
                                  join branchid in branchTable.AsEnumerable() on new { BranchCode = remain.BranchCode } equals new { BranchCode = branchid.Field<string>("BRANCHCODE") }
                                  join PanRef in dtBranchDeductee.DefaultView.ToTable(true, "BRANCHCODE").AsEnumerable() on new { BranchCode = remain.BranchCode } equals new { BranchCode = PanRef.Field<string>("BRANCHCODE") }
                                  let isValidPan = dist.Pan.Trim() == "PANNOTAVBL" || dist.Pan.Trim() == "PANAPPLIED" || string.IsNullOrEmpty(ValidatePAN(dist.Pan.Trim()))
                                  select new
                                  {
                                      SLNO = ++deducteeSlNo,
                                      DEDTYPEID = 1,
                                      LOCATIONACCESS = 1,
                                      NAME = dist.Name,
                                      PAN = isValidPan ? dist.Pan.Trim() : "PANINVALID",
                                      ADDRESS1 = dist.Address1,
                                      ADDRESS2 = dist.Address2,
                                      ADDRESS3 = dist.Address3,
                                      ADDRESS4 = dist.Address4,
                                      CITY = dist.City,
                                      REFERENCENO = dist.ReferenceNo,
                                      STATECODE = dist.StateCode,
                                      PINCODE = dist.PinCode,
                                      BRANCHCODE = dist.BranchCode,
                                      DEDUCTEECODE = dist.DedcteeCode
                                  }).ToList();
                notmatchedBranch = null;
                dtBranchDeductee = null;

                // A failed insert sets the result to false but does not stop; the stages after it
                // still run.
                if (!SQLF012_Import.BulkInsert(ToNullDataTable(newDedList), "DEDUCTEE")) returnValue = false;
                newDedList = null;
                // Reset again, because the non-employee and deduction rows below are numbered with
                // GetSerialNo and GetDedSNo.
                spanReference = 0;
                sPanBranchCode = 0;
                serialno = 0;
                dedserialNo = 0;
                dedsNoBranchCode = "0";
                dedformid = 0;
                bsrcode = "";

                // Read again after the insert, with the flag false, so payees just added now come
                // back with their DEDUCTEEID.
                DataTable deducteeWithID = bulkImp.GetDeducteeIDBasedonNamePanAndbranch(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr, panconcatstr.EndsWith(",") ? panconcatstr.Remove(panconcatstr.Length - 1) : panconcatstr, false);
                // Stored serials per branch. Each payee joins every row held here for its branch
                // code.
                DataTable dtExistingSerialNo = bulkImp.SerialNoTable(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr);

                // The tax ID key repeats the PANINVALID rule used when inserting, so the file's
                // value matches the stored one. For example, "ABC", which fails ValidatePAN,
                // matches a stored "PANINVALID". Rows come ordered by branch code.
                var nonEmployeeList = (from li in Remainbranch.OrderBy(item => item.BranchCode)
                                       join dedID in deducteeWithID.AsEnumerable() on new
                                       {
                                           BranchCode = li.BranchCode.ToUpper(),
                                           Name = li.Name.Trim().ToUpper(),
                                           Pan = (li.Pan.Trim().ToUpper() == "PANNOTAVBL" || li.Pan.Trim().ToUpper() == "PANAPPLIED") ? li.Pan.Trim().ToUpper() : string.IsNullOrEmpty(ValidatePAN(li.Pan.Trim().ToUpper())) ? li.Pan.Trim().ToUpper() : "PANINVALID"
                                       } equals new { BranchCode = dedID.Field<string>("BRANCHCODE").ToUpper(), Name = dedID.Field<string>("NAME").Trim().ToUpper(), Pan = dedID.Field<string>("PAN").Trim().ToUpper() }
                                       join srno in dtExistingSerialNo.AsEnumerable() on new { BRANCHCODE = dedID.Field<string>("BRANCHCODE") } equals new { BRANCHCODE = srno.Field<string>("BRANCHCODE") }
                                       join dedCode in finalNotExistingDedList on new { BranchCode = li.BranchCode.ToUpper(), Name = li.Name.Trim().ToUpper(), Pan = li.Pan.Trim().ToUpper() } equals new { BranchCode = dedCode.BranchCode, Name = dedCode.Name, Pan = dedCode.Pan }
                                       let isValidPan = dedCode.Pan.Trim() == "PANNOTAVBL" || dedCode.Pan.Trim() == "PANAPPLIED" || string.IsNullOrEmpty(ValidatePAN(dedCode.Pan.Trim()))
                                       select new
                                       {
                                           // SERNO comes from GetSerialNo with the branch code and
                                           // the branch's stored serial. BRANCHCODE is written as
                                           // 0, and DEDCODE is the payee code converted to int.
                                           SERNO = GetSerialNo(srno.Field<string>("BRANCHCODE"), srno.Field<int>("SERIALNO")),
                                           SlNoUpdCntr = 1,
                                           DEDUCTEEID = dedID.Field<int>("DEDUCTEEID"),
                                           DEDCODE = Common.ConvertToInt(dedCode.DedcteeCode),
                                           DEDTYPEID = 1,
                                           LOCATIONACCESS = 1,
                                           BRANCHCODE = 0
                                       }).ToList();
                deducteeWithID = null;
                dtExistingSerialNo = null;

                // Same rule as before: a failed insert sets false and the method continues.
                if (!SQLF012_Import.BulkInsert(ToNullDataTable(nonEmployeeList), "NONEMPLOYEE")) returnValue = false;

                nonEmployeeList = null;

                string inclauseBranches = branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr;
                List<Branch> BranchList = new List<Branch>();
                // Reads the stored serials per branch and form for the current quarter in
                // _quarter.
                DataTable dedSerialNoTable = bulkImp.GetTextFilesDeductionSerialNo(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr, _quarter);

                // Adds one entry for form 2 and one for form 3 per branch code. Each branch then
                // has both forms even when the quarter holds no stored serial for them.
                foreach (string branch in inclauseBranches.Split(','))
                {
                    for (int i = 2; i <= 3; i++)
                    {
                        BranchList.Add(new Branch
                        {
                            BranchCode = branch,
                            FormID = i,
                            SerialNo = 0
                        });
                    }
                }
                // A left join: a branch and form pair with no stored serial gets 0. If B1 has
                // serial 15 stored for form 2 and nothing for form 3, the result is (B1, 2, 15)
                // and (B1, 3, 0).
                var branchFormSerials = (from br in BranchList
                                         join ui in dedSerialNoTable.AsEnumerable() on new { Code = br.BranchCode, Form = br.FormID } equals new { Code = ui.Field<string>("BRANCHCODE"), Form = ui.Field<int>("FORMID") } into g
                                         from ur in g.DefaultIfEmpty()
                                         select new
                                         {
                                             BranchCode = br.BranchCode,
                                             FormID = br.FormID,
                                             SerialNo = ur == null ? 0 : ur.Field<int>("SERIALNO")
                                         }).ToList();

                // Read again to get DEDUCTEEID for every payee, stored and new, used by the
                // deduction rows.
                DataTable deducteeIdTable = bulkImp.GetDeducteeIDBasedonNamePanAndbranch(branchconcatstr.EndsWith(",") ? branchconcatstr.Remove(branchconcatstr.Length - 1) : branchconcatstr, panconcatstr.EndsWith(",") ? panconcatstr.Remove(panconcatstr.Length - 1) : panconcatstr, false);
                panconcatstr = null;

                #region "DEDUCTIONDETAIL"
                // Each line joins to its branch and form serial and to the payee ID; a line whose
                // form is not 2 or 3 produces no row. Lines are numbered on from the stored serial
                // of their branch and form, in file order.
                var deducteedetail = (from all in allLines.OrderBy(line => line.Split(seperator, StringSplitOptions.None)[0].Trim())
                                      join dedSrno in branchFormSerials on new { BranchCode = all.Split(seperator, StringSplitOptions.None)[0].Trim(), FormID = sectionList.Where(s => s.SectionName.Trim().ToUpper() == all.Split(seperator, StringSplitOptions.None)[1].Trim().ToUpper()).Select(s => s.FormType).FirstOrDefault() } equals new { BranchCode = dedSrno.BranchCode, FormID = dedSrno.FormID }
                                      join deducteId in deducteeIdTable.AsEnumerable() on new
                                      {
                                          // The tax ID goes through StoredPan so it matches the
                                          // stored form. A line whose name, ID or branch is not
                                          // stored produces no deduction row. Field 12 is split
                                          // into Amount and TaxableIncome for form 2, or into
                                          // Payment for form 3, and divided by 100. For example,
                                          // "125050" gives 1250.5.
                                          Name = all.Split(seperator, StringSplitOptions.None)[2].Trim().ToUpper(),
                                          Pan = StoredPan(all.Split(seperator, StringSplitOptions.None)[3].Trim().ToUpper()),
                                          BranchCode = all.Split(seperator, StringSplitOptions.None)[0].Trim().ToUpper()
                                      } equals new { Name = deducteId.Field<string>("NAME").Trim().ToUpper(), Pan = deducteId.Field<string>("PAN").Trim().ToUpper(), BranchCode = deducteId.Field<string>("BRANCHCODE").ToUpper() }
                                      let amount = dedSrno.FormID == 2 ? Common.ConvertToDouble(all.Split(seperator, StringSplitOptions.None)[12]) / 100 : 0
                                      let payment = dedSrno.FormID == 3 ? Common.ConvertToDouble(all.Split(seperator, StringSplitOptions.None)[12]) / 100 : 0
                                      let taxableIncome = dedSrno.FormID == 2 ? Common.ConvertToDouble(all.Split(seperator, StringSplitOptions.None)[12]) / 100 : 0
                                      orderby dedSrno.BranchCode, dedSrno.FormID, Convert.ToInt32(all.Split(seperator, StringSplitOptions.None)[27])
                                      select new
                                      {
                                          // Because of the orderby and a single ToList, GetDedSNo
                                          // is called row by row in order of branch, then form,
                                          // then row number, starting from the stored serial.
                                          // DedFormId is 24 for form 2 and 22 for form 3.
                                          // Financialyear is filled only for form 2. Section206Imp
                                          // is 703 when the section list holds that ID, and 0
                                          // otherwise.
                                          SlNo = GetDedSNo(dedSrno.SerialNo, dedSrno.BranchCode, true, dedSrno.FormID),
                                          SlNoUpdCntr = 1,
                                          DeducteeId = deducteId.Field<int>("DEDUCTEEID"),
                                          BranchCode = dedSrno.BranchCode,
                                          FormId = dedSrno.FormID,
                                          Amount = amount,
                                          Payment = payment,
                                          DedFormId = (dedSrno.FormID == 2 ? 24 : 22),
                                          TaxableIncome = taxableIncome,
                                          ParkedAt = 0,
                                          PayIndicator = 0,
                                          TaxId = 0,
                                          Mode = 0,
                                          gentype = 1,
                                          cndtType = 1,
                                          FlgCmb = 0,
                                          PanRate = 0,
                                          InvalidId = 0,
                                          MissingId = 0,
                                          DuplicateId = 0,
                                          Financialyear = dedSrno.FormID == 2 ? selectedFinYear : "",
                                          Section206Imp = sectionList.Where(s => s.SectionId == 703).Select(s => s.SectionId).FirstOrDefault(),
                                          DeducteeCode = Common.ConvertToInt(all.Split(seperator, StringSplitOptions.None)[4].Trim()),
                                          IsTaxableIncApp = 0,
                                          FlgRet = 0,
                                          IsRetDone = 0,
                                          ForGenFormsFlg = (int?)null,
                                          ChallanStatus = (int?)null,
                                          COSystemID = (int?)null,
                                          COChallanID = (int?)null,
                                          deducteePaymentMode = (string)null,
                                          InvalidTaxPaidDate = 9,
                                      }).ToList();
                // A failed insert sets false, and the BGLID update still runs.
                if (!SQLF012_Import.BulkInsert(ToNullDataTable(deducteedetail), "DEDUCTIONDETAIL")) returnValue = false;
                // Runs whatever the insert result was. A selectedMonth that is not numeric throws
                // here and ends in the catch.
                bulkImp.UpdateBGLIDForZeroTDS(Convert.ToInt32(selectedMonth));

                deducteedetail = null;
                deducteeIdTable = null;
                dedSerialNoTable = null;
                allLines = null;
                #endregion
            }
            catch (Exception ex)
            {
                // Rows written by earlier stages are not undone in this method. The message uses
                // the Information icon even for errors.
                MessageBox.Show(ex.Message, "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                returnValue = false;
            }
            // False if any stage reported failure or threw, true otherwise.
            return returnValue;
        }
    }

}
