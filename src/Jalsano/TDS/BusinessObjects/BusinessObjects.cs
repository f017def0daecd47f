/*
 * Plain data classes with public auto-properties and no behaviour, grouped into three namespaces.
 * The only logic they touch is the enum types from Common.cs and the default values of their
 * properties.
 */
using System;
using Jalsano.Framework;

namespace Jalsano.TDS.BusinessObjects
{
    /// <summary>
    /// One error of the checks, as the error report lists it.
    /// </summary>
    public class ErrorList
    {
        public int RowNo { get; set; }
        public string ColumnNo { get; set; }
        public string Description { get; set; }
        public int ErrorID { get; set; }
        public string BranchCode { get; set; }
        public int ErrorListRowNo { get; set; }
    }

    /// <summary>
    /// Holds both a numeric BankCountryID and a text BankCountryCode for the same entry, so a
    /// lookup can go by either.
    /// </summary>
    public class CountryCode
    {
        public int BankCountryID { get; set; }
        public int CountryID { get; set; }
        public string BankCountryCode { get; set; }
        public string BankCountryName { get; set; }
    }

    public class TaxSections
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string TaxName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A new TaxSections has FormType 0, which is none of the enum's named values (1, 2 or 13)
        /// until it is set.
        /// </summary>
        public FormType FormType { get; set; }
    }

    public class DefaultSettings
    {
        public int ID { get; set; }
        public string Pan { get; set; }
        public Status Status { get; set; }
        /// <summary>
        /// If this is filled through Common.ConvertToShort, text outside -32768..32767 or not a
        /// number gives 0.
        /// </summary>
        public short DeductorType { get; set; }
        public ModeOfPayment ModeOfPayment { get; set; }
        public RoundOff RoundOff { get; set; }
        public bool Allow92A92B { get; set; }
        public bool EnableReference { get; set; }
        public bool LockQ1 { get; set; }
        public bool LockQ2 { get; set; }
        public bool LockQ3 { get; set; }
        public bool LockQ4 { get; set; }
        public string DefaultPan { get; set; }
        public string DefaultPwd { get; set; }
    }

    public class State
    {
        public int StateID { get; set; }
        public string StateName { get; set; }
        public string EPayStateName { get; set; }
    }

    public class UserBranch
    {
        public int BranchID { get; set; }
        public string BranchName { get; set; }
        public string BranchCode { get; set; }
        public int ParentBranchID { get; set; }
        public bool IsZonalOffice { get; set; }
    }
}

namespace Jalsano.TDS.BusinessObjects.Users
{
    public class User
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool IsBranchAdmin { get; set; }
        public bool IsActive { get; set; }
        public bool IsChecker { get; set; }
        public bool IsAuditor { get; set; }
        /// <summary>
        /// This holds the branch as text and is not the UserBranch class of the parent namespace,
        /// which the name hides here; UserBranchID and UserBranchCode carry the other keys.
        /// </summary>
        public string UserBranch { get; set; }
        public int UserBranchID { get; set; }
        public string UserBranchCode { get; set; }
        /// <summary>
        /// An unset value is DateTime.MinValue, the same result Common.ConvertToDateTime gives for
        /// text it can't parse.
        /// </summary>
        public DateTime LastLoginTime { get; set; }
    }
}

namespace Jalsano.TDS.BusinessObjects.Company
{
    public class CompanyBranch
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int BaseID { get; set; }
        /// <summary>
        /// ParentBaseID is a string while BaseID is an int, so matching a branch to its parent
        /// needs a conversion; for example, Common.ConvertToInt("12") gives 12, and empty text
        /// gives 0.
        /// </summary>
        public string ParentBaseID { get; set; }
        public string Code { get; set; }
        public int ParentID { get; set; }
        public bool IsZonalOffice { get; set; }
        public bool ExcludeChallanPay { get; set; }
        public string EmailAddress { get; set; }
    }
}
