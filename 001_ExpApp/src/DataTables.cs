/*
 * Row types that sqlite-net maps to tables or query results, with key attributes deciding how rows
 * are identified.
 */
using System;
using SQLite;

namespace ExpApp
{
    public class ExpenseEntry
    {
        /// <summary>
        /// This key is not AutoIncrement, so each new entry needs a unique ID chosen before insert.
        /// A repeated ID breaks the primary key constraint.
        /// </summary>
        [PrimaryKey]
        public int ID { get; set; }
        public string ExpenseGroupName { get; set; }
        public string ImageReference { get; set; }
        public DateTime ExpenseDate { get; set; }
        public string Merchant { get; set; }
        public string Category { get; set; }
        public double Amount { get; set; }
        public double GstVat { get; set; }
        public string Notes { get; set; }
    }

    public class ExpenseGroup
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string ExpenseGroupName { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// ExpenseEntryCount and TotalAmount are stored columns and are not computed from
        /// ExpenseEntry rows by this class.
        /// </summary>
        public int ExpenseEntryCount { get; set; }
        public double TotalAmount { get; set; }
    }

    public class ExpenseCategory
    {
        [PrimaryKey, AutoIncrement]
        public int ExpenseCategoryID { get; set; }
        public string ExpenseCategoryName { get; set; }
        public string Notes { get; set; }
    }

    public class OCRSettings
    {
        public bool OCREntryEnabled { get; set; }
        public string OCREngineAlias { get; set; }
    }

    public class ParameterData
    {
        /// <summary>
        /// The attribute is the key, so each setting has one row; ParameterDataHelper's
        /// update-then-insert depends on that.
        /// </summary>
        [PrimaryKey]
        public string ItemAttribute { get; set; }
        public string ItemValue { get; set; }
    }

    // Row of DataManager.GetMaxID's query
    public class ExpenseID
    {
        public int ID { get; set; }
    }

    public class CountrySpecificSettings
    {
        public string CountryOfReceipt { get; set; }
        public string TaxRate { get; set; }
    }
}
