/*
 * Interface that writes expense entries to text, zip and PDF paths, reports success and errors
 * through out parameters, shares those files, and reports file types.
 */
using System.Collections.Generic;

namespace ExpApp
{
    public interface IShare
    {
        void CreateOutputFiles(System.Collections.Generic.List<ExpenseEntry> expenseEntryList, string textFilePath, string zipFilePath, string pDFFilePath, string fileType, out bool successful, out string errorMessage);
        void ShareFile(string textFilePath, string zipFilePath, string pDFFilePath, string fileType);
        string GetMIMEType(string filePath);
        string GetImageType(string filePath);
    }
}
