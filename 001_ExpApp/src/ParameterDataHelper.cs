/*
 * Key-value settings stored in the ParameterData table. Reading gives an empty string for both a
 * missing row and an empty value, so the two cannot be told apart. Writing updates the row and
 * inserts one only when the update changed nothing.
 */
using System;
using System.Threading.Tasks;

namespace ExpApp
{
    public static class ParameterDataHelper
    {
        public static async Task<string> GetParameterData(string itemAttribute)
        {
            ParameterData parameterData = await DataManager.DatabaseConnection.Table<ParameterData>()
                .Where(i => i.ItemAttribute == itemAttribute).FirstOrDefaultAsync();

            if (parameterData == null || string.IsNullOrEmpty(parameterData.ItemValue)) return String.Empty;
            return parameterData.ItemValue;
        }

        public static async Task UpdateParameterData(string itemAttribute, string itemValue)
        {
            string sQLString = "UPDATE ParameterData SET ItemValue = ? WHERE ItemAttribute = ?";
            // ExecuteAsync returns the number of changed rows, so zero means the attribute has no
            // row yet.
            int updatedCount = await DataManager.DatabaseConnection.ExecuteAsync(sQLString, itemValue, itemAttribute);

            if (updatedCount == 0)
            {
                await DataManager.DatabaseConnection.InsertAsync(new ParameterData { ItemAttribute = itemAttribute, ItemValue = itemValue });
            }
        }
    }
}
