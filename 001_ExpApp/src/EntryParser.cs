/*
 * Pulls an expense's amount, tax, merchant name and transaction date out of receipt text from a
 * computer vision scan. For amount and tax, ExtractAttributeValue walks the scanned words in
 * order. It finds a keyword that matches an AttributePattern, then the next money-shaped token
 * after it, and records each accepted pair as an ExpenseAttributeValue. Callers try keyword sets
 * in a fixed priority and stop at the first result that differs from the ValuePattern's
 * InitialValue, which stands for "not found". The receipt country and tax settings are read from
 * the ParameterData table, with ExpAppDefaults as fallback; the country chooses between Indonesian
 * number formats and the others. The tax search needs the extracted amount, because a candidate
 * tax must lie near rate × amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ExpApp
{
public static class EntryParser
{
#region Date Format Pattern variables
/// <summary>
/// Outer date component of one to four digits, so it can hold either a day or a four-digit year.
/// </summary>
static readonly string LeftRightDateDigitPattern = @"\d{1,4}";
static readonly string MiddleDateDigitPattern = @"\d{1,2}";
/// <summary>
/// Numeric date separator: one of '-', '/', '_', '.' or '\'.
/// </summary>
static readonly string DateSeparatorPattern = @"[-/_\.\\]";
/// <summary>
/// Month-name prefix: three letters from fixed sets, then up to eight more letters or quote
/// characters, so "jan" and "january" both match.
/// </summary>
static readonly string DateMonthPattern = @"[jfamsond][aepuco][nbrylgptvc][a-z'""]{0,8}";
/// <summary>
/// Optional single separator for month-name dates: one non-word, underscore or whitespace
/// character, or none at all, so both "05Jan2023" and "05 Jan 2023" fit.
/// </summary>
static readonly string AltDateSeparatorPattern = @"[\W_\s]{0,1}";
#endregion Date Format Pattern variables

#region Receipt Country, Tax rate and Tax variables
/// <summary>
/// Returns the stored receipt country, or ExpAppDefaults.ReceiptCountryValue when the ParameterData
/// table has not been created yet.
/// </summary>
public static async Task<string> GetReceiptCountry()
{
    // Counts sqlite_master rows for the table, so the parameter lookup below only runs when the
    // table exists.
    string tableSearchQueryString = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";
    int tableSearchQueryResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(tableSearchQueryString);

    string storedCountryValue = ExpAppDefaults.ReceiptCountryValue;
    if (tableSearchQueryResult > 0)
    {
        // Takes the first row whose attribute is the receipt-country key; its ItemValue replaces
        // the default.
        ParameterData countryData = await DataManager.DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == ExpAppDefaults.ReceiptCountryAttribute).FirstAsync();
        storedCountryValue = countryData.ItemValue;
    }

    return storedCountryValue;
}

/// <summary>
/// Loads the tax rate and tax tolerance percentages from ParameterData, or uses the defaults when
/// the table is missing, and returns them as fractions.
/// </summary>
public static async Task<TaxData> GetTaxData()
{
    string tableSearchQueryString = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";
    int tableSearchQueryResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(tableSearchQueryString);

    string storedTaxRate = ExpAppDefaults.DefaultTaxRateValue;
    string storedTaxToleranceRange = ExpAppDefaults.DefaultTaxToleranceRangeValue;
    if (tableSearchQueryResult > 0)
    {
        ParameterData taxRateData = await DataManager.DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == ExpAppDefaults.DefaultTaxRateAttribute).FirstAsync();
        storedTaxRate = taxRateData.ItemValue;

        taxRateData = await DataManager.DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == ExpAppDefaults.DefaultTaxToleranceRangeAttribute).FirstAsync();
        storedTaxToleranceRange = taxRateData.ItemValue;
    }

    // The defaults are converted first, so that a failed conversion of a stored value below still
    // leaves a usable fraction. Stored values are percentages: "6" becomes 0.06.
    double taxRate = Convert.ToDouble(ExpAppDefaults.DefaultTaxRateValue) / 100.0;
    double taxToleranceRange = Convert.ToDouble(ExpAppDefaults.DefaultTaxToleranceRangeValue) / 100.0;
    try
    {
        // Conversion is done in order. If the rate converts but the tolerance throws, the stored
        // rate is kept and the tolerance stays at its default.
        taxRate = Convert.ToDouble(storedTaxRate) / 100.0;
        taxToleranceRange = Convert.ToDouble(storedTaxToleranceRange) / 100.0;
    }
    catch { }

    return new TaxData { TaxRate = taxRate, TaxToleranceRange = taxToleranceRange };
}

    /// <summary>
    /// Picks the tax from the candidate list: the last entry in scan order, formatted with
    /// double.ToString, or InitialValue when the list is empty.
    /// </summary>
    public static Task<string> ExtractTax(List<ExpenseAttributeValue> taxAttributeValueList, ValuePattern taxValuePattern)
    {
        string taxValue = taxValuePattern.InitialValue;
        if (taxAttributeValueList.Count > 0)
        {
            taxValue = taxAttributeValueList[taxAttributeValueList.Count - 1].ExpenseValue.ToString();
        }

        return Task.FromResult(taxValue);
    }

    /// <summary>
    /// Searches for a tax value within a tolerance band around rate × amount. If
    /// relaxToleranceRange is set and the normal band finds nothing, the search repeats with the
    /// wider ExpAppDefaults.RelaxedTaxToleranceRangeValue band.
    /// </summary>
    public static async Task<string> ParseAndExtractTaxV3(CognitiveServicesHelper.CompVisionResult scanResult, AttributePattern taxAttributePattern, ValuePattern taxValuePattern, double amountValue, TaxData taxData, bool relaxToleranceRange)
    {
        double taxRate = taxData.TaxRate;
        double taxToleranceRange = taxData.TaxToleranceRange;

        // Example: a rate of 0.06 and an amount of 53.00 give an expected tax of 3.18; a tolerance
        // of 0.10 gives a band of 2.862 to 3.498. An amount of 0 gives a band of 0 to 0.
        double taxValue = taxRate * amountValue;
        double taxTopRange = taxValue + (taxValue * taxToleranceRange);
        double taxBottomRange = taxValue - (taxValue * taxToleranceRange);

        double RelaxedTaxTopRange = taxValue + (taxValue * (ExpAppDefaults.RelaxedTaxToleranceRangeValue / 100.0));
        double RelaxedTaxBottomRange = taxValue - (taxValue * (ExpAppDefaults.RelaxedTaxToleranceRangeValue / 100.0));

        // The band is passed as bottom and top limits, so ExtractAttributeValue skips numbers
        // outside it and keeps looking after the same keyword.
        List<ExpenseAttributeValue> taxAttributeValueList = await ExtractAttributeValue(scanResult, taxAttributePattern, taxValuePattern, taxBottomRange, taxTopRange);

        string extractedTax = taxValuePattern.InitialValue;
        extractedTax = await ExtractTax(taxAttributeValueList, taxValuePattern);

        // Even with relaxation on, the normal band is tried first, and the wider band is used only
        // when the normal one produced InitialValue.
        if (relaxToleranceRange && extractedTax == taxValuePattern.InitialValue)
        {
            taxAttributeValueList = await ExtractAttributeValue(scanResult, taxAttributePattern, taxValuePattern, RelaxedTaxBottomRange, RelaxedTaxTopRange);

            extractedTax = await ExtractTax(taxAttributeValueList, taxValuePattern);
        }

        return extractedTax;
    }

/// <summary>
/// Extracts the tax for a scanned receipt, given its already extracted amount. It sets number
/// formats by country, then runs keyword passes until one returns something other than
/// InitialValue.
/// </summary>
public static async Task<string> RunParseAndExtractTax(CognitiveServicesHelper.CompVisionResult scanResult, double amountValue)
{
    AttributePattern taxAttributePattern = new AttributePattern();
    ValuePattern taxValuePattern = new ValuePattern();

    TaxData taxData = await GetTaxData();

    string receiptCountry = await GetReceiptCountry();
    string extractedTax;
    // For countries other than Indonesia, values have '.' decimals, up to two decimal digits and
    // optional ',' thousands separators.
    if (receiptCountry != ExpAppDefaults.CountryIndonesia)
    {
        taxValuePattern.InitialValue = "0.00";
        taxValuePattern.LastPartPattern = @"^[0-9][0-9]?$";
        // The pattern is anchored only at the end, so in "RM3.18" only "3.18" matches. A token
        // ending in '.', such as "3.", is later joined with a one- or two-digit next token that
        // fits LastPartPattern.
        taxValuePattern.EntireValuePattern = @"[0-9]?,?[0-9]?[0-9]?[0-9]?,?[0-9]?[0-9]?([0-9o]\.?)[0-9]?[0-9]?$";
        taxValuePattern.AlternateThousandSeparator = false;
        // This pattern is used to strip a currency prefix from the words between the keyword and
        // the value before they are checked against ExcludedNextPattern.
        taxValuePattern.CurrencySymbolPattern = @"^MYR|^RM|^SGD|^S|^[A-Z]{3}|^US|^\p{Sc}";

        extractedTax = taxValuePattern.InitialValue;
        // This first check always holds. The passes run in order: main tax keywords, a lone "st",
        // then both again with relaxed tolerance.
        if (extractedTax == taxValuePattern.InitialValue)
        {
            // ^\b$ cannot match any string, so no preceding word ever rejects a tax keyword.
            taxAttributePattern.ExcludedPrevPattern = @"^\b$";
            taxAttributePattern.Pattern = @"(^tax)|(^sst)|(^gst)|(^vat)";
            // Rejects keywords followed by words such as "no", "id" or "number", as in "GST No
            // 12345", so that registration numbers are not read as tax.
            taxAttributePattern.ExcludedNextPattern = @"(number)|(^no)|(^id)|(^inv)";
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, false);
        }

        if (extractedTax == taxValuePattern.InitialValue)
        {
            taxAttributePattern.ExcludedPrevPattern = @"^\b$";
            // Matches a word that is exactly "st", with at most one trailing non-word character,
            // such as "ST:".
            taxAttributePattern.Pattern = @"^st\W?$";
            taxAttributePattern.ExcludedNextPattern = @"(number)|(^no)|(^id)|(^inv)";
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, false);
        }

        if (extractedTax == taxValuePattern.InitialValue)
        {
            taxAttributePattern.ExcludedPrevPattern = @"^\b$";
            taxAttributePattern.Pattern = @"(^tax)|(^sst)|(^gst)|(^vat)";
            taxAttributePattern.ExcludedNextPattern = @"(number)|(^no)|(^id)|(^inv)";
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, true);
        }

        if (extractedTax == taxValuePattern.InitialValue)
        {
            taxAttributePattern.ExcludedPrevPattern = @"^\b$";
            taxAttributePattern.Pattern = @"^st\W?$";
            taxAttributePattern.ExcludedNextPattern = @"(number)|(^no)|(^id)|(^inv)";
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, true);
        }
    }
    else
    {
        // For Indonesia, "0" is the not-found value, both '.' and ',' can separate thousands, and
        // the last part after a trailing separator may have up to three digits.
        taxValuePattern.InitialValue = "0";
        taxValuePattern.LastPartPattern = @"^[0-9][0-9]?[0-9]?$";
        taxValuePattern.EntireValuePattern = @"[0-9]?[0-9]?([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,])?[0-9]?[0-9]?([0-9o][\.,]?)[0-9]?[0-9]?[0-9]?$";
        taxValuePattern.AlternateThousandSeparator = true;
        taxValuePattern.CurrencySymbolPattern = @"^IDR|^RP|^\p{Sc}";

        extractedTax = taxValuePattern.InitialValue;
        taxAttributePattern.ExcludedPrevPattern = @"^\b$";
        // The Indonesian set adds "ppn" and "pb1" to the common tax keywords, and a single keyword
        // set is used for both the normal and the relaxed pass.
        taxAttributePattern.Pattern = @"(^ppn)|(^pb1)|(^tax)|(^sst)|(^gst)|(^vat)";
        taxAttributePattern.ExcludedNextPattern = @"(number)|(^no)|(^id)|(^inv)";

        if (extractedTax == taxValuePattern.InitialValue)
        {
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, false);
        }

        if (extractedTax == taxValuePattern.InitialValue)
        {
            extractedTax = await ParseAndExtractTaxV3(scanResult, taxAttributePattern, taxValuePattern, amountValue, taxData, true);
        }
    }

    return extractedTax;
}
#endregion Receipt Country, Tax rate and Tax variables

#region Amount variables
/// <summary>
/// Chooses an amount from the candidates. With noAdjcAttribute set, it keeps only values that came
/// directly after their keyword and takes the largest. Otherwise it keeps values with words in
/// between and takes the last in scan order.
/// </summary>
public static Task<string> ExtractAmount(List<ExpenseAttributeValue> amountAttributeValueList, ValuePattern amoutValuePattern, bool noAdjcAttribute)
{
    string amountValue = amoutValuePattern.InitialValue;

    // An empty candidate list returns InitialValue at once.
    if (amountAttributeValueList.Count == 0)
    {
        return Task.FromResult(amountValue);
    }

    List<ExpenseAttributeValue> tempAmountAttributeValueList = new List<ExpenseAttributeValue>();
    for (int i = 0; i <= amountAttributeValueList.Count - 1; i++)
    {
        if (noAdjcAttribute)
        {
            // An empty NextExpenseAttribute means the value came right after the keyword, or
            // inside the same word, with nothing in between.
            if (amountAttributeValueList[i].NextExpenseAttribute == string.Empty)
            {
                tempAmountAttributeValueList.Add(amountAttributeValueList[i]);
            }
        }
        else
        {
            if (amountAttributeValueList[i].NextExpenseAttribute != string.Empty)
            {
                tempAmountAttributeValueList.Add(amountAttributeValueList[i]);
            }
        }
    }

    // When the filter leaves nothing, InitialValue is returned without the fallback below.
    if (tempAmountAttributeValueList.Count == 0)
    {
        return Task.FromResult(amountValue);
    }

    if (tempAmountAttributeValueList.Count == 1)
    {
        amountValue = tempAmountAttributeValueList[0].ExpenseValue.ToString();
    }

    if (tempAmountAttributeValueList.Count > 1)
    {
        List<ExpenseAttributeValue> tempAmountAttributeValueList2 = tempAmountAttributeValueList;
        if (noAdjcAttribute)
        {
            // Sorted ascending, so the last element is the largest adjacent value. Example:
            // adjacent values 12.00 and 50.00 give "50".
            tempAmountAttributeValueList2 = 
                tempAmountAttributeValueList.OrderBy(o => o.ExpenseValue).ToList<ExpenseAttributeValue>();
        }
        amountValue = 
            tempAmountAttributeValueList2[tempAmountAttributeValueList2.Count - 1].ExpenseValue.ToString();
    }

    // Fallback for a chosen value whose text equals InitialValue. For Indonesia a value of 0
    // prints as "0", which equals InitialValue, so the last candidate of the unfiltered list is
    // used instead.
    if (amountValue == amoutValuePattern.InitialValue)
    {
        amountValue = 
            amountAttributeValueList[amountAttributeValueList.Count - 1].ExpenseValue.ToString();
    }

    return Task.FromResult(amountValue);
}

/// <summary>
/// Walks the scanned words once. When a word matches attributePattern.Pattern, it starts a search;
/// from that word onward, the first token that matches EntireValuePattern is taken as the value.
/// The value is normalised and parsed, then checked against the words around it and, if topRange is
/// 0 or more, against [bottomRange, topRange]. Accepted pairs are returned in scan order.
/// </summary>
public static async Task<List<ExpenseAttributeValue>> ExtractAttributeValue(CognitiveServicesHelper.CompVisionResult scanResult, AttributePattern attributePattern, ValuePattern valuePattern, double bottomRange, double topRange)
{
    List<CognitiveServicesHelper.ExtractedWord> scanResultList = scanResult.ListResult;

    int scanResultListIndex = 0;
    List<ExpenseAttributeValue> attributeValueList = new List<ExpenseAttributeValue>();

    string computedPrevAttribute = string.Empty;
    string computedAttribute = string.Empty;
    string computedNextAttribute = string.Empty;
    double computedValue = 0;
    int computedAttributeIndex = 0;
    int computedValueIndex = 0;
    bool searchValue = false;

	foreach (CognitiveServicesHelper.ExtractedWord extractedWord in scanResultList)
	{
        try
        {
			// The keyword test runs on every word, even during a search, so a later keyword
			// restarts the search and resets the keyword index.
			Match regexMatch = await Task.Run(()=> 
                     Regex.Match(extractedWord.ExtractedText, attributePattern.Pattern, RegexOptions.Compiled |  RegexOptions.IgnoreCase | RegexOptions.Singleline));
			if (regexMatch.Success)
			{
				// A keyword match clears the state of the previous candidate and marks where the
				// intervening-word check will start.
				computedPrevAttribute = string.Empty;
				computedAttribute = regexMatch.Value;
				computedNextAttribute = string.Empty;
				computedValue = 0;
				computedAttributeIndex = scanResultListIndex;
				searchValue = true;
			}
		}
		catch { }

        // The value test runs on the keyword word too. For "TAX6.00", the keyword and value
        // indexes are the same, so there are no intervening words.
        if (searchValue == true)
        {
		    string computedValueString = valuePattern.InitialValue;
		    bool valueComputed = false;

			try
			{
			    Match matchedValue = await Task.Run(()=> 
                     Regex.Match(extractedWord.ExtractedText, valuePattern.EntireValuePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
			    if (matchedValue.Success)
			    {
				    // The search stops at the first money-shaped token. It restarts only if the
				    // range check below rejects the value or a new keyword appears.
				    searchValue = false;
				    // A trailing separator means the value was split across tokens. Example: "12."
				    // followed by "50" becomes "12.50". If the next token doesn't fit
				    // LastPartPattern, this keyword yields nothing.
				    if (matchedValue.Value.EndsWith(",") || matchedValue.Value.EndsWith("."))
				    {
					    if (scanResultListIndex + 1 <= scanResultList.Count - 1)
					    {
						    Match matchedValue2 = await Task.Run(()=> 
                                 Regex.Match(scanResultList[scanResultListIndex + 1].ExtractedText, valuePattern.LastPartPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
						    if (matchedValue2.Success)
						    {
							    computedValueString = matchedValue.Value + matchedValue2.Value;
							    valueComputed = true;
							    computedValueIndex = scanResultListIndex;
						    }
					    }
				    }
				    else
				    {
					    computedValueString = matchedValue.Value;
					    valueComputed = true;
					    computedValueIndex = scanResultListIndex;
				    }

				    if (valueComputed == true)
				    {
					    // When '.' and ',' can both be thousands separators, only a final
					    // separator followed by one or two digits counts as the decimal point.
					    if (valuePattern.AlternateThousandSeparator == true)
					    {
						    Match matchValue3 = await Task.Run(()=> 
                                Regex.Match(computedValueString, @"[,\.][0-9][0-9]?$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
						    if (matchValue3.Success)
						    {
							    // Scans from the end for the last '.' or ','. The break leaves
							    // charPos on that separator, which the check above guarantees
							    // exists.
							    int charPos = computedValueString.Count() - 1;
							    bool foundSeparator = false;
							    for (; charPos >= 0 && foundSeparator == false; charPos --)
							    {
								    if (computedValueString[charPos] == '.' || computedValueString[charPos] == ',')
								    {
									    foundSeparator = true;
									    break;
								    }
							    }

							    StringBuilder stringBuilder = new StringBuilder(computedValueString);
							    // Example: in "15.000,50" the ',' is marked as '_', the other
							    // separators are removed, and the '_' becomes '.', giving
							    // "15000.50". "15.000" has no one- or two-digit tail, so the else
							    // branch gives "15000".
							    stringBuilder[charPos] = '_';
							    computedValueString = stringBuilder.ToString();
							    computedValueString =  Regex.Replace(computedValueString, @"\.|,", "");
							    computedValueString = Regex.Replace(computedValueString, "_", ".");
						    }
						    else
						    {
							    computedValueString =  Regex.Replace(computedValueString, @"\.|,", "");
						    }
					    }
					    else
					    {
						    // With '.' as the only decimal point, commas are thousands separators:
						    // "1,234.56" becomes "1234.56".
						    computedValueString = Regex.Replace(computedValueString, ",", "");
					    }

					    computedValue = 0;
					    try
					    {
						    // Invariant culture makes '.' the decimal point whatever the device
						    // language is. If parsing fails, the value stays 0.
						    computedValue = Double.Parse(computedValueString, CultureInfo.InvariantCulture);
					    }
					    catch { }

					    computedPrevAttribute = string.Empty;
					    computedNextAttribute = string.Empty;

					    bool addAttributeValue = true;
					    // Runs only when at least one word lies between the keyword and the value.
					    // If any of them, once cleaned, fits ExcludedNextPattern, the pair is
					    // dropped; otherwise the cleaned words are joined into
					    // NextExpenseAttribute.
					    if (computedValueIndex - computedAttributeIndex > 1)
					    {
						    for (int i = computedAttributeIndex + 1; i <= computedValueIndex - 1; i++)
						    {
							    string nextText = scanResultList[i].ExtractedText;
							    try
							    {
								    // Currency prefixes, punctuation and whitespace are removed
								    // before matching, so "RM" or ":" between a keyword and its
								    // value neither blocks the pair nor adds to
								    // NextExpenseAttribute.
								    nextText = Regex.Replace(nextText, valuePattern.CurrencySymbolPattern, "");
								    nextText = Regex.Replace(nextText, @"\W|_", "");
								    nextText = Regex.Replace(nextText, @"\n|\r|\t|\s", "");
								    Match matchedNext = await Task.Run(()=> 
                                         Regex.Match(nextText, attributePattern.ExcludedNextPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
								    if (matchedNext.Success)
								    {
									    addAttributeValue = false;
									    break;
								    }
								    else
								    {
									    computedNextAttribute += nextText;
								    }
							    }
							    catch { }
						    }
					    }
					    // Only the single word just before the keyword is checked. Example: "Sub"
					    // before "Total" fits "(sub)" and drops the subtotal value.
					    if (addAttributeValue == true && computedAttributeIndex - 1 >= 0)
					    {
						    string prevText = scanResultList[computedAttributeIndex - 1].ExtractedText;
						    try
						    {
							    prevText = Regex.Replace(prevText, @"\W|_", "");
							    prevText = Regex.Replace(prevText, @"\n|\r|\t|\s", "");
							    Match matchedPrev = await Task.Run(()=> 
                                     Regex.Match(prevText, attributePattern.ExcludedPrevPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
							    if (matchedPrev.Success)
							    {
								    addAttributeValue = false;
							    }
							    else
							    {
								    computedPrevAttribute += prevText;
							    }
						    }
						    catch { }
					    }

					    // A negative topRange turns off range filtering; the amount search passes
					    // -1 for both limits.
					    if (addAttributeValue == true && topRange >= 0)
					    {
						    if (computedValue < bottomRange || computedValue > topRange)
						    {
							    addAttributeValue = false;
							    // An out-of-range number leaves the search open, so a later
							    // numeric token after the same keyword can still be taken.
							    searchValue = true;
						    }
					    }

					    if (addAttributeValue == true)
					    {
						    ExpenseAttributeValue newAttributeValue = new ExpenseAttributeValue
						    {
							    PrevExpenseAttribute = computedPrevAttribute,
							    ExpenseAttribute = computedAttribute,
							    NextExpenseAttribute = computedNextAttribute,
							    ExpenseValue = computedValue
						    };
						    attributeValueList.Add(newAttributeValue);
					    }
					    valueComputed = false;
				    }
			    }
			}
			catch { }
        }
		scanResultListIndex += 1;
	}
    return attributeValueList;
}

    /// <summary>
    /// Finds all candidates for one amount keyword set without range limits, preferring the largest
    /// value that sits right after its keyword and then the last value that has words in between.
    /// </summary>
    public static async Task<string> ParseAndExtractAmountV3(CognitiveServicesHelper.CompVisionResult scanResult, AttributePattern amountAttributePattern, ValuePattern amountValuePattern)
    {
        List<ExpenseAttributeValue> amountAttributeValueList = await ExtractAttributeValue(scanResult, amountAttributePattern, amountValuePattern, -1, -1);

        string extractedAmount = amountValuePattern.InitialValue;
        if (extractedAmount == amountValuePattern.InitialValue)
        {
            extractedAmount = await ExtractAmount(amountAttributeValueList, amountValuePattern, true);
        }

        if (extractedAmount == amountValuePattern.InitialValue)
        {
            extractedAmount = await ExtractAmount(amountAttributeValueList, amountValuePattern, false);
        }

        return extractedAmount;
    }

    /// <summary>
    /// Returns true when the last qualifying keyword in scan order matches lowestAttributePattern.
    /// A word qualifies when it matches any pattern in the list and its neighbours don't fit the
    /// joined exclusion patterns. The list must have at least one entry.
    /// </summary>
    public static async Task<bool> CheckLowestAttributePattern(CognitiveServicesHelper.CompVisionResult scanResult, AttributePattern lowestAttributePattern, List<AttributePattern> attributePatternList)
    {
        // Each pattern is a top-level alternation, so joining them with '|' builds one regex that
        // matches when any single pattern matches.
        AttributePattern combinedAttributePattern = new AttributePattern 
        { 
            ExcludedPrevPattern = attributePatternList[0].ExcludedPrevPattern, 
            Pattern = attributePatternList[0].Pattern, 
            ExcludedNextPattern = attributePatternList[0].ExcludedNextPattern 
        };
        for (int i = 1; i <= attributePatternList.Count - 1; i++)
        {
            combinedAttributePattern.ExcludedPrevPattern += "|" + attributePatternList[i].ExcludedPrevPattern;
            combinedAttributePattern.Pattern += "|" + attributePatternList[i].Pattern;
            combinedAttributePattern.ExcludedNextPattern += "|" + attributePatternList[i].ExcludedNextPattern;
        }

        List<CognitiveServicesHelper.ExtractedWord> resultList = scanResult.ListResult;
        List<string> matchedCombinedAttributeList = new List<string>();
        for (int i = 0; i <= resultList.Count - 1; i += 1)
        {
		    try
		    {
                Match combinedAttMatched = await Task.Run(()=> 
                    Regex.Match(resultList[i].ExtractedText, combinedAttributePattern.Pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
                if (combinedAttMatched.Success)
                {
                    // "text" does not contain "pattern", so these start as failed matches. A
                    // missing neighbour at either end of the list therefore counts as not
                    // excluded.
                    Match amountPrevAttMatched = Regex.Match("text", "pattern");
                    Match amountNextAttMatched = Regex.Match("text", "pattern");
                    if (i - 1 >= 0)
                    {
                        amountPrevAttMatched = await Task.Run(()=> 
                            Regex.Match(resultList[i - 1].ExtractedText, combinedAttributePattern.ExcludedPrevPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
                    }
                    if (i + 1 <= resultList.Count - 1)
                    {
                        amountNextAttMatched = await Task.Run(()=> 
                            Regex.Match(resultList[i + 1].ExtractedText, combinedAttributePattern.ExcludedNextPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
                    }
                    // Unlike ExtractAttributeValue, the neighbours are tested raw, without
                    // currency or punctuation stripping.
                    if (amountPrevAttMatched.Success == false && amountNextAttMatched.Success == false)
                    {
                        matchedCombinedAttributeList.Add(resultList[i].ExtractedText);
                    }
                }
		    }
		    catch {}
        }

        bool attributePatternIslowest = false;
	    try
	    {
            // An empty list leaves the result false.
            if (matchedCombinedAttributeList.Count > 0)
            {
                Match matchedAmount = await Task.Run(()=> 
                    Regex.Match(matchedCombinedAttributeList[matchedCombinedAttributeList.Count - 1], lowestAttributePattern.Pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
                if (matchedAmount.Success)
                {
                    attributePatternIslowest = true;
                }
                else
                {
                    attributePatternIslowest = false;
                }
            }
	    }
	    catch {}

        return attributePatternIslowest;
    }

/// <summary>
/// Tries amount keywords in priority order and returns the first result that isn't InitialValue.
/// "net", "due" and "payment" are used only when they are the last qualifying keyword on the
/// receipt; "total" is always tried; then "amount", card brand names, and short forms such as "tl",
/// "tot" or "fee".
/// </summary>
public static async Task<string> EvaluateAndExtract(CognitiveServicesHelper.CompVisionResult scanResult, ValuePattern valuePattern)
{
	// Matches words that start with "total", optionally after "final" or "grand" with one
	// separator, or that are exactly "ttl"; "subtotal" as one word does not match, and a separate
	// "sub" before "total" is excluded.
	AttributePattern totalAttPattern = new AttributePattern { ExcludedPrevPattern = @"(sub)|(point)", Pattern = @"(^((final[\W_]?)?|(grand[\W_]?))?total)|(^ttl[\W_]?$)", ExcludedNextPattern = @"(saving)|(balance)|(discount)|(credit)|(item)|(quantity)|(qty)|(point)" };
	AttributePattern netAttPattern = new AttributePattern { ExcludedPrevPattern = @"(saving)|(discount)|(credit)|(quantity)|(qty)", Pattern = @"^net\W?$", ExcludedNextPattern = @"(saving)|(discount)|(credit)|(quantity)|(qty)" };
	AttributePattern dueAttPattern = new AttributePattern { ExcludedPrevPattern = @"(saving)|(discount)|(credit)|(quantity)|(qty)", Pattern = @"^due\W?$", ExcludedNextPattern = @"(saving)|(discount)|(credit)|(quantity)|(qty)" };
	AttributePattern paymentAttPattern = new AttributePattern { ExcludedPrevPattern = @"^\b$", Pattern = @"(^payment)", ExcludedNextPattern = @"(time)|(method)|(mode)" };
	AttributePattern amountAttPattern = new AttributePattern { ExcludedPrevPattern = @"(saving)|(discount)|(credit)|(item)|(quantity)|(qty)", Pattern = @"(^amount)|(^amt\W?$)", ExcludedNextPattern = @"(save)|(discount)|(credit)" };
	AttributePattern cardAttPattern = new AttributePattern { ExcludedPrevPattern = @"^\b$", Pattern = @"(visa)|(master)|(amex)|(^card$)", ExcludedNextPattern = @"^\b$" };
	AttributePattern alternativeAttPattern = new AttributePattern { ExcludedPrevPattern = @"^\b$", Pattern = @"(^tl\W?$)|(^tot\W?$)|(^fee?\W?)", ExcludedNextPattern = @"^\b$" };

    // Only these four patterns compete in the last-keyword check; the amount, card and alternative
    // patterns are fallbacks only.
    List<AttributePattern> amountAttributePatternList = new List<AttributePattern>();
    amountAttributePatternList.Add(totalAttPattern);
    amountAttributePatternList.Add(netAttPattern);
    amountAttributePatternList.Add(dueAttPattern);
    amountAttributePatternList.Add(paymentAttPattern);

    string extractedAmount = valuePattern.InitialValue;

    if (extractedAmount == valuePattern.InitialValue)
    {
        // Example: a receipt with "Total 50.00" followed by "Net 45.00" has "Net" as its last
        // qualifying keyword, so the net value is used and "total" is not searched.
        bool attributePatternIslowest = await CheckLowestAttributePattern(scanResult, netAttPattern, amountAttributePatternList);
        if (attributePatternIslowest)
        {
            extractedAmount = await ParseAndExtractAmountV3(scanResult, netAttPattern, valuePattern);
        }
    }

    if (extractedAmount == valuePattern.InitialValue)
    {
        bool attributePatternIslowest = await CheckLowestAttributePattern(scanResult, dueAttPattern, amountAttributePatternList);
        if (attributePatternIslowest)
        {
            extractedAmount = await ParseAndExtractAmountV3(scanResult, dueAttPattern, valuePattern);
        }
    }

    // Total needs no last-keyword check, so it is searched whenever "net" and "due" produce
    // nothing.
    if (extractedAmount == valuePattern.InitialValue)
    {
        extractedAmount = await ParseAndExtractAmountV3(scanResult, totalAttPattern, valuePattern);
    }

    if (extractedAmount == valuePattern.InitialValue)
    {
        bool attributePatternIslowest = await CheckLowestAttributePattern(scanResult, paymentAttPattern, amountAttributePatternList);
        if (attributePatternIslowest)
        {
            extractedAmount = await ParseAndExtractAmountV3(scanResult, paymentAttPattern, valuePattern);
        }
    }

    if (extractedAmount == valuePattern.InitialValue)
    {
        extractedAmount = await ParseAndExtractAmountV3(scanResult, amountAttPattern, valuePattern);
    }

    if (extractedAmount == valuePattern.InitialValue)
    {
        extractedAmount = await ParseAndExtractAmountV3(scanResult, cardAttPattern, valuePattern);
    }

    if (extractedAmount == valuePattern.InitialValue)
    {
        extractedAmount = await ParseAndExtractAmountV3(scanResult, alternativeAttPattern, valuePattern);
    }
    return extractedAmount;
}

/// <summary>
/// Sets the number formats for the receipt country and runs the amount keyword search.
/// </summary>
public static async Task<string> RunParseAndExtractAmount(CognitiveServicesHelper.CompVisionResult scanResult)
{
    string receiptCountry = await GetReceiptCountry();

    ValuePattern valuePattern = new ValuePattern();
    string extractedAmount;

    if (receiptCountry != ExpAppDefaults.CountryIndonesia)
    {
        valuePattern.InitialValue = "0.00";
        valuePattern.CurrencySymbolPattern = @"^MYR|^RM|^SGD|^S|^[A-Z]{3}|^US|^\p{Sc}";
        valuePattern.LastPartPattern = @"^[0-9][0-9]?$";
        valuePattern.EntireValuePattern = @"[0-9]?,?[0-9]?[0-9]?[0-9]?,?[0-9]?[0-9]?([0-9]\.?)[0-9]?[0-9]?$";
        valuePattern.AlternateThousandSeparator = false;

        extractedAmount = valuePattern.InitialValue;

        extractedAmount = await EvaluateAndExtract(scanResult, valuePattern);
    }
    else
    {
        valuePattern.InitialValue = "0";
        valuePattern.CurrencySymbolPattern = @"^IDR|^RP|^\p{Sc}";
        // For Indonesia, the part joined after a trailing separator must be exactly three digits,
        // as in "15." followed by "000".
        valuePattern.LastPartPattern = @"^[0-9][0-9][0-9]$";
        valuePattern.EntireValuePattern = @"([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,]?)[0-9]?[0-9]?[0-9]?$";
        valuePattern.AlternateThousandSeparator = true;

        extractedAmount = await EvaluateAndExtract(scanResult, valuePattern);
    }

    return extractedAmount.ToString();
}
#endregion Amount variables

#region Merchant variables

/// <summary>
/// Returns false when the word fits any exclusion pattern: times and colons, "am" or "pm", dates,
/// month names, amount, tax and card keywords, money-shaped numbers, other receipt vocabulary,
/// number or id words, and currency prefixes.
/// </summary>
public static async Task<bool> CheckMerchantWord(string extractedText)
{
    bool isMerchantWord = true;

    List<string> excludedPatternList = new List<string>();
    // Any word containing ':' is excluded, so times such as "12:30" and labels such as "Tel:" are
    // never merchant words.
    excludedPatternList.Add(@"(kb/s)|(\^)|(:)");
    excludedPatternList.Add($@"^((am)|(pm))$");
    // These date patterns are anchored at both ends. Example: "12/05/2023" and "05Jan2023" are
    // excluded, while a word that only contains a date somewhere inside it is not excluded by
    // them.
    excludedPatternList.Add(@"^" + LeftRightDateDigitPattern + DateSeparatorPattern + MiddleDateDigitPattern + DateSeparatorPattern + LeftRightDateDigitPattern + @"$");
    excludedPatternList.Add(@"^" + LeftRightDateDigitPattern + AltDateSeparatorPattern + DateMonthPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + @"$");
    excludedPatternList.Add(@"^" + DateMonthPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + @"$");
    excludedPatternList.Add(@"^" + LeftRightDateDigitPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + AltDateSeparatorPattern + DateMonthPattern + @"$");
    excludedPatternList.Add(@"^((jan)|(feb)|(mar)|(apr)|(may)|(jun)|(jul)|(aug)|(sep)|(oct)|(nov)|(dec))$");
    excludedPatternList.Add(@"^((january)|(february)|(march)|(april)|(may)|(june)|(july)|(august)|(september)|(october)|(november)|(december))$");
    excludedPatternList.Add(@"(total)|(^due)|(^net)|(^fee)|(payment)|(amount)|(^amt)");
    excludedPatternList.Add(@"(visa)|(master)|(amex)|(^card)");
    excludedPatternList.Add(@"(^tax)|(^sst)|(^gst)|(^ppn)|(^pb1)");
    // Money shapes: a '.' decimal with exactly two digits, as in "12.50", and a last group of
    // three digits after '.' or ',', as in "15.000".
    excludedPatternList.Add(@"[0-9]?,?[0-9]?[0-9]?[0-9]?,?[0-9]?[0-9]?([0-9]\.)[0-9][0-9]$");
    excludedPatternList.Add(@"([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,])[0-9][0-9][0-9]$");
    excludedPatternList.Add(@"[0-9]?[0-9]?([0-9][\.,])?[0-9]?[0-9]?([0-9][\.,])[0-9][0-9]([0-9][\.,])[0-9][0-9]$");
    excludedPatternList.Add(@"(saving)|(balance)|(remaining)|(discount)|(credit)|(item)|(receipt)|(quantity)|(qty)|(invoice)|(^inv\W?)|(in-?store)|(pick-?up)");
    excludedPatternList.Add(@"(number)|(^no\W?)|(^id\W?)");
    excludedPatternList.Add(@"(^MYR)|(^RM)|(^RP)|(^SGD)|(S\$)|(^\$)");

    // All patterns are tested, and any single match is enough to make the result false.
    foreach (string excludedPattern in excludedPatternList)
    {
        Match matchedExcludedPattern = await Task.Run(()=> 
            Regex.Match(extractedText, excludedPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
        if (matchedExcludedPattern.Success == true)
        {
            isMerchantWord = false;
        }
    }

    return isMerchantWord;
}

/// <summary>
/// Returns the first three consecutive words, at startIndex or after it, that all pass
/// CheckMerchantWord. If no such run exists, or the list is null or empty, it returns three empty
/// strings.
/// </summary>
public static async Task<MerchantName> ExtractMerchant(CognitiveServicesHelper.CompVisionResult scanResult, int startIndex)
{
    MerchantName merchantName = new MerchantName { Word1 = string.Empty, Word2 = string.Empty, Word3 = string.Empty };

    List<CognitiveServicesHelper.ExtractedWord> resultList = scanResult.ListResult;

    bool foundMerchant = false;
    if (resultList == null)
    {
        return merchantName;
    }

    if (resultList.Count == 0)
    {
        return merchantName;
    }

    // Positions past the end stay false, so a window needs three real words and the last two start
    // positions can never succeed. Example: "Receipt", "Blue", "Bay", "Cafe" from 0 rejects
    // "Receipt" and returns "Blue", "Bay", "Cafe".
    for (int resultListIndex = startIndex, resultListLastIndex = resultList.Count - 1; foundMerchant == false && resultListIndex <= resultListLastIndex; resultListIndex += 1)
    {
        bool isMerchantWord1 = false;
        bool isMerchantWord2 = false;
        bool isMerchantWord3 = false;

        if (resultListIndex <= resultListLastIndex)
        {
            isMerchantWord1 = await CheckMerchantWord(resultList[resultListIndex].ExtractedText);
        }

        if (resultListIndex + 1 <= resultListLastIndex)
        {
            isMerchantWord2 = await CheckMerchantWord(resultList[resultListIndex + 1].ExtractedText);
        }

        if (resultListIndex + 2 <= resultListLastIndex)
        {
            isMerchantWord3 = await CheckMerchantWord(resultList[resultListIndex + 2].ExtractedText);
        }

        if (isMerchantWord1 && isMerchantWord2 && isMerchantWord3)
        {
            merchantName.Word1 = resultList[resultListIndex].ExtractedText;
            merchantName.Word2 = resultList[resultListIndex + 1].ExtractedText;
            merchantName.Word3 = resultList[resultListIndex + 2].ExtractedText;
            foundMerchant = true;
        }
    }

    return merchantName;
}

/// <summary>
/// Looks first for a merchant label ("where", "restaurant:", "merchant name", "order location") and
/// takes the merchant words after it. If no label yields a name, it falls back to the first
/// qualifying run from the start of the scan.
/// </summary>
public static async Task<MerchantName> ParseAndExtractAttributeMerchant(CognitiveServicesHelper.CompVisionResult scanResult)
{
    MerchantName merchantName = new MerchantName { Word1 = string.Empty, Word2 = string.Empty, Word3 = string.Empty };

    List<CognitiveServicesHelper.ExtractedWord> resultList = scanResult.ListResult;

    if (resultList == null)
    {
        return merchantName;
    }

    if (resultList.Count == 0)
    {
        return merchantName;
    }

    // An empty Word2 marks a one-word label; otherwise both words must match on consecutive
    // tokens.
    List<MerchantAttribute> merchantAttributeList = new List<MerchantAttribute>
    {
        new MerchantAttribute { Word1 = @"(^where)|(^restaurant:)", Word2 = string.Empty },
        new MerchantAttribute { Word1 = "^merchant$", Word2 = "^name$" },
        new MerchantAttribute { Word1 = "^order", Word2 = "^location" }
    };

    int resultListIndex = 0;
    int resultListLastIndex = resultList.Count - 1;
    bool foundMerchant = false;
    while (foundMerchant == false && resultListIndex <= resultListLastIndex)
    {
        foreach (MerchantAttribute merchantAttribute in merchantAttributeList)
        {
            Match regexMatched = await Task.Run(()=> 
                Regex.Match(resultList[resultListIndex].ExtractedText, merchantAttribute.Word1, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
            if (regexMatched.Success)
            {
                // For a one-word label the search starts at the next word. An empty result lets
                // the scan continue with other patterns and later words.
                if (merchantAttribute.Word2 == string.Empty)
                {
                    if (resultListIndex + 1 <= resultList.Count - 1)
                    {
                        merchantName = await ExtractMerchant(scanResult, resultListIndex + 1);
                    }
                    if (merchantName.Word1 != string.Empty || merchantName.Word2 != string.Empty || merchantName.Word3 != string.Empty)
                    {
                        foundMerchant = true;
                        // This break leaves only the pattern loop; foundMerchant then ends the
                        // outer word loop.
                        break;
                    }
                }
                else if (resultListIndex + 1 <= resultListLastIndex)
                {
                    Match regexMatched2 = await Task.Run(()=> 
                        Regex.Match(resultList[resultListIndex + 1].ExtractedText, merchantAttribute.Word2, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline));
                    if (regexMatched2.Success)
                    {
                        // For a two-word label the search starts after the second label word.
                        if (resultListIndex + 2 <= resultList.Count - 1)
                        {
                            merchantName = await ExtractMerchant(scanResult, resultListIndex + 2);
                        }

                        if (merchantName.Word1 != string.Empty || merchantName.Word2 != string.Empty || merchantName.Word3 != string.Empty)
                        {
                            foundMerchant = true;
                            break;
                        }
                    }
                }
            }
        }
        resultListIndex += 1;
    }

    // Reached when no label was found, or when every label was followed only by excluded words.
    if (merchantName.Word1 == string.Empty && merchantName.Word2 == string.Empty && merchantName.Word3 == string.Empty)
    {
        merchantName = await ExtractMerchant(scanResult, 0);
    }

    return merchantName;
}
#endregion Merchant variables

#region Date variables
/// <summary>
/// Finds every substring of content that matches datePattern and parses each one. Among the parsed
/// dates, it returns the one closest to today within 1825 days; a year of 0 means nothing matched
/// or parsed.
/// </summary>
static async Task<TransactionDate> MatchAndCalculate(string content, string datePattern)
{
    Regex valueAttParser = new Regex(datePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    MatchCollection matchedDateCollection = await Task.Run(()=> valueAttParser.Matches(content));
    TransactionDate transactionDate = new TransactionDate { TransactionYear = 0 };

    if (matchedDateCollection.Count == 0)
    {
        return transactionDate;
    }

    List<DateTime> transactionDateList = new List<DateTime>();

    foreach (Match m in matchedDateCollection)
    {
        // Quote characters are allowed after a month name by the month pattern, and they are
        // turned into spaces before parsing.
        string matchedDateValue = Regex.Replace(m.Value, @"'|""", " ");
        try
        {
            // Malaysian culture is tried first, so "12/05/2023" reads as 12 May. If that throws,
            // US culture is tried, so "05/13/2023" becomes 13 May.
            DateTime newDate = await Task.Run(()=> 
                DateTime.Parse(matchedDateValue, CultureInfo.CreateSpecificCulture("ms-MY")));
            transactionDateList.Add(newDate);
        }
        catch
        {
            try
            {
                DateTime newDate = await Task.Run(()=> 
                    DateTime.Parse(matchedDateValue, CultureInfo.CreateSpecificCulture("en-US")));
                transactionDateList.Add(newDate);
            }
            catch { }
        }
    }

    if (transactionDateList.Count == 0)
    {
        return transactionDate;
    }

    DateTime currentDate = DateTime.Today;
    DateTime matchedDate = DateTime.Today;
    // Starts at 365 × 5 = 1825 days. If every parsed date is further from today than that,
    // matchedDate stays today and today's date is returned with a nonzero year.
    double smallestDayInterval = TimeSpan.FromDays(365 * 5).Days;

    foreach (DateTime d in transactionDateList)
    {
        double tempDayInterval = Math.Abs((currentDate - d).Days);
        // With '<=', equally distant dates favour the later one in the content.
        if (tempDayInterval <= smallestDayInterval)
        {
            smallestDayInterval = tempDayInterval;
            matchedDate = d;
        }
    }

    transactionDate.TransactionYear = matchedDate.Year;
    transactionDate.TransactionMonth = matchedDate.Month;
    transactionDate.TransactionDay = matchedDate.Day;

    return transactionDate;
}

/// <summary>
/// Searches the whole receipt text for a date. It tries purely numeric dates first, then
/// day-month-year, month-day-year and day-year-month shapes with month names, and stops at the
/// first shape that gives a nonzero year. Today's date is the fallback.
/// </summary>
public static async Task<TransactionDate> ParseAndExtractDateV3(string content)
{
    // Example: "2023-05-12" and "12.05.2023" both fit the numeric shape.
    string datePattern = LeftRightDateDigitPattern + DateSeparatorPattern + MiddleDateDigitPattern + DateSeparatorPattern + LeftRightDateDigitPattern;
    string altDatePattern1 = LeftRightDateDigitPattern + AltDateSeparatorPattern + DateMonthPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern;
    string altDatePattern2 = DateMonthPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern;
    string altDatePattern3 = LeftRightDateDigitPattern + AltDateSeparatorPattern + LeftRightDateDigitPattern + AltDateSeparatorPattern + DateMonthPattern;

    TransactionDate transactionDate = new TransactionDate();
    
    try
    {
        transactionDate = await MatchAndCalculate(content, datePattern);
        if (transactionDate.TransactionYear == 0)
        {
            transactionDate = await MatchAndCalculate(content, altDatePattern1);
            if (transactionDate.TransactionYear == 0)
            {
                transactionDate = await MatchAndCalculate(content, altDatePattern2);
                if (transactionDate.TransactionYear == 0)
                {
                    transactionDate = await MatchAndCalculate(content, altDatePattern3);
                }
            }
        }
    }
    catch
    {
        // An exception anywhere in the chain is turned into today's date.
        transactionDate.TransactionYear = DateTime.Today.Year;
        transactionDate.TransactionMonth = DateTime.Today.Month;
        transactionDate.TransactionDay = DateTime.Today.Day;
    }

    // A zero year means no shape produced a date, so today's date is returned instead.
    if (transactionDate.TransactionYear == 0)
    {
        transactionDate.TransactionYear = DateTime.Today.Year;
        transactionDate.TransactionMonth = DateTime.Today.Month;
        transactionDate.TransactionDay = DateTime.Today.Day;
    }

    return transactionDate;
}
#endregion Date variables
}
}
