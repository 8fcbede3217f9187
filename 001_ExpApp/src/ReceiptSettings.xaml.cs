/*
 * Lets the user pick a receipt country and tax rate, loading the current values from the
 * ParameterData table when the page appears and writing them back when the tick is activated.
 * OnAppearing fills the picker from ExpAppDefaults.ReceiptCountryList, reads saved values (or
 * defaults), and selects the saved country. Handle_InputReceiptCountryIndexChanged then works out
 * the rate for the chosen country and shows it. The three fields are state shared by these
 * handlers. Saving checks the rate, updates two rows, sends an analytics event and pops the page.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using System.Data;
using SQLite;
using System.Linq;


namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReceiptSettings : ContentPage
    {
        private string _receiptCountry;
        private string _taxRate;
        /// <summary>
        /// Holds the rate saved for the general country, so that switching back to it restores that
        /// rate; an empty string means there is no such rate.
        /// </summary>
        private string _genericTaxRate;
        public ReceiptSettings()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {                
            InputReceiptCountryPicker.Title = "Select a Country or \"English Language Receipt\"";
            InputReceiptCountryPicker.Items.Clear();
            foreach (var item in ExpAppDefaults.ReceiptCountryList)
            {
                InputReceiptCountryPicker.Items.Add(item.CountryOfReceipt);
            }

            // check if table exists or not
            string checkSQLCommand = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";

            // count(*) is 0 when ParameterData has not been created yet, and then the defaults
            // above are kept.
            int tableexists = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(checkSQLCommand);

            string taxRate = ExpAppDefaults.DefaultTaxRateValue;
            string receiptCountry = ExpAppDefaults.ReceiptCountryValue;

            if (tableexists > 0)
            {
                // Needs a row for each of the two attributes once the table exists, since
                // FirstAsync is used rather than a lookup that allows none.
                var items = await DataManager.DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == ExpAppDefaults.DefaultTaxRateAttribute).FirstAsync();
                taxRate = items.ItemValue;
                items = await DataManager.DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == ExpAppDefaults.ReceiptCountryAttribute).FirstAsync();
                receiptCountry = items.ItemValue;
            }
            _taxRate = taxRate;
            _receiptCountry = receiptCountry;
            // The saved rate is remembered only when the saved country is the general one.
            if (receiptCountry == ExpAppDefaults.CountryGeneral)
            {
                _genericTaxRate = _taxRate;
            }
            else
            {
                _genericTaxRate = string.Empty;
            }
            // A string that is not among the picker items leaves nothing selected.
            InputReceiptCountryPicker.SelectedItem = (_receiptCountry);
        }

        void Handle_InputReceiptCountryIndexChanged(object sender, EventArgs e)
        {
            int selectedIndex = ((Picker)sender).SelectedIndex;
            // -1 means no selection, so the fields and the tax box are left as they are.
            if (selectedIndex != -1)
            {
                _receiptCountry = InputReceiptCountryPicker.Items[selectedIndex];
                if (_receiptCountry == ExpAppDefaults.CountryGeneral)
                {
                    if (_genericTaxRate != string.Empty)
                    {
                        _taxRate = _genericTaxRate; // retain earlier entered tax rate - if any
                    }
                    else
                    {
                        // Picker items were added in the order of ReceiptCountryList, so picker
                        // index i refers to list entry i.
                        _taxRate = ExpAppDefaults.ReceiptCountryList[selectedIndex].TaxRate; // reset to default rate
                    }
                }
                else
                {
                    _taxRate = ExpAppDefaults.ReceiptCountryList[selectedIndex].TaxRate; // reset to matching tax rate of selected country
                }
                InputTaxRate.Text = _taxRate;
            }
        }

        async void Handle_TickActivated(object sender, EventArgs e)
        {
            if (!await DisplayAlert("Settings", "You have selected " + _receiptCountry + ". Is this correct?", "Yes", "No")) return;

            Double.TryParse(InputTaxRate.Text, out double taxRate); // not a number: 0, refused below
            double selectedTaxRate = taxRate;

            // selectedTaxRate starts as the typed rate, so a country missing from the list passes
            // the check below; otherwise it becomes that country's fixed rate.
            foreach (var item in ExpAppDefaults.ReceiptCountryList)
            {
                if (item.CountryOfReceipt == _receiptCountry)
                {
                    selectedTaxRate = Convert.ToDouble(item.TaxRate);
                    break;
                }
            }

            if (_receiptCountry != ExpAppDefaults.CountryGeneral)
            {
                // For example, a list rate of "7.0" and a typed 8 differ, so the user is warned,
                // the box is reset to "7.0" and nothing is saved.
                if (taxRate != selectedTaxRate)
                {
                    await DisplayAlert("Settings", "Tax rate for selected country cannot be changed... to change tax rate, select \"" + ExpAppDefaults.CountryGeneral + "\" from country list.", "OK");
                    InputTaxRate.Text = selectedTaxRate.ToString("#0.0");
                    return;
                }
            }
            else if (taxRate < ExpAppDefaults.MinTaxRateValue || taxRate > ExpAppDefaults.MaxTaxRateValue)
            {
                // For the general country, a rate outside the min to max range is refused, the
                // default is put back in the box and nothing is saved.
                await DisplayAlert("Settings", "Tax Rate cannot be less than " + ExpAppDefaults.MinTaxRateValue.ToString() + "% or more than " + ExpAppDefaults.MaxTaxRateValue.ToString() + "%. Default Tax Rate being reassigned.", "OK");
                InputTaxRate.Text = ExpAppDefaults.DefaultTaxRateValue;
                return;
            }

            string SQLCommand = "UPDATE ParameterData SET ItemValue  = ? WHERE ItemAttribute = ?";

            // These are updates only, so if no row has the attribute, nothing is written.
            await DataManager.DatabaseConnection.ExecuteAsync(SQLCommand, _receiptCountry, ExpAppDefaults.ReceiptCountryAttribute);

            SQLCommand = "UPDATE ParameterData SET ItemValue  = ? WHERE ItemAttribute = ?";

            // The rate is stored with one decimal place, e.g. 12.34 becomes "12.3".
            await DataManager.DatabaseConnection.ExecuteAsync(SQLCommand, taxRate.ToString("#0.0"), ExpAppDefaults.DefaultTaxRateAttribute);

            await DisplayAlert("Settings", "Settings saved... to change later, go to User Account > Settings.", "OK");

            // An analytics failure is ignored, so it cannot stop the page from closing after the
            // settings are saved.
            try
            {
                const string eventName = "CountrySettingsSaved";
                const string paramName = "SelectedCountry";
                string analyticsMessage = _receiptCountry;
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent(eventName, paramName, analyticsMessage);
            }
            catch
            { }
            await Navigation.PopAsync();

        }
    }
}
