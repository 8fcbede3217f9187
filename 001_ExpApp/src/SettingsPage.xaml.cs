/*
 * Runs the settings page: each time it appears it loads the first OCR settings row and the stored
 * tax parameters, fills the country picker, and caches the values in private fields. Picker and
 * switch handlers update those fields. The tick handler checks the tax rate and tolerance against
 * the selected country and the allowed ranges, asks for confirmation, writes the OCRSettings and
 * ParameterData tables, and closes the page. The other buttons confirm with the user, show the
 * running indicator, and pass the restore, reset and clear work to ExpAppDefaults.
 */
using System;
using SQLite;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Country name chosen in the picker; the tick handler compares it with the country list
        /// and writes it to ParameterData.
        /// </summary>
        string _receiptCountry;
        string _taxRate;
        /// <summary>
        /// Tax rate stored for the general country, kept so that picking that entry again restores
        /// the user's own rate. It is empty when the stored country is a specific one.
        /// </summary>
        string _genericTaxRate;
        bool   _oCREntryEnabled;
        /// <summary>
        /// Loaded from DataManager in OnAppearing and written back unchanged by the tick handler;
        /// nothing on this page edits it.
        /// </summary>
        string _oCREngineAlias;

        /// <summary>
        /// One flag drives enabled, visible and running together, so the indicator is either fully
        /// shown or fully hidden.
        /// </summary>
        void ToggleRunningIndicator ( bool state )
            {
            RunningIndicator.IsEnabled   = state;
            RunningIndicator.IsVisible   = state;
            RunningIndicator.IsRunning   = state;
            }

        /// <summary>
        /// The picker index also indexes ReceiptCountryList, because OnAppearing adds the items in
        /// list order. Example: stored country general with rate "8.5"; picking general shows 8.5,
        /// picking any other country shows that country's rate from the list.
        /// </summary>
        void Handle_InputReceiptCountryIndexChanged (object sender, EventArgs e)
        {
            var selectedIndex = ((Picker)sender).SelectedIndex;
            // -1 means nothing is selected, and indexing the list with it would fail.
            if ( selectedIndex != -1 )
            {
                _receiptCountry = InputReceiptCountryPicker.Items[selectedIndex];

                if ( _receiptCountry == ExpAppDefaults.CountryGeneral )
                    {
                    if ( _genericTaxRate != String.Empty )
                        _taxRate = _genericTaxRate;
                    else
                        _taxRate = ExpAppDefaults.ReceiptCountryList[selectedIndex].TaxRate;
                    }
                else
                    _taxRate = ExpAppDefaults.ReceiptCountryList[selectedIndex].TaxRate;

                InputTaxRate.Text = _taxRate;
            }        
        }

        async void Handle_TickActivated (object sender, EventArgs e)
        {
            Double.TryParse (InputTaxRate.Text, out double taxRate);   // not a number: 0, refused below
            // Starts as the typed rate, so a country that is not in the list compares equal and
            // passes the check below.
            double selectedTaxRate = taxRate;

            foreach ( var receiptCountryData in ExpAppDefaults.ReceiptCountryList )
            {
                if ( receiptCountryData.CountryOfReceipt == _receiptCountry )
                {
                    selectedTaxRate = Convert.ToDouble (receiptCountryData.TaxRate);
                    break;
                }
            }

            // For a specific country the typed rate must equal the list rate. Example: list "20.0"
            // with "21" typed shows the alert, puts "20.0" back in the box and saves nothing.
            if ( _receiptCountry != ExpAppDefaults.CountryGeneral )
            {
                if ( taxRate != selectedTaxRate )
                {
                    await DisplayAlert ("Settings", "Tax rate for selected country cannot be changed... to change tax rate, select \"" + ExpAppDefaults.CountryGeneral + "\" from country list.", "OK");
                    InputTaxRate.Text = selectedTaxRate.ToString ("#0.0");
                    return;
                }
            }
            else
            {
                // Only the general entry accepts a typed rate, and it must fall within the min–max
                // range. Out of range, the default is put back into the box and the user must tick
                // again.
                if ( taxRate < ExpAppDefaults.MinTaxRateValue  || taxRate > ExpAppDefaults.MaxTaxRateValue )
                {
                    await DisplayAlert ("Settings", "Tax Rate cannot be less than " + ExpAppDefaults.MinTaxRateValue.ToString () + "% or more than " + ExpAppDefaults.MaxTaxRateValue.ToString () + "%. Default Tax Rate being reassigned.", "OK");
                    InputTaxRate.Text = ExpAppDefaults.DefaultTaxRateValue;
                    return;
                }
            }

            Double.TryParse (InputTaxToleranceRange.Text, out double taxToleranceRange);   // not a number: 0, refused below
            // Applies to every country. Each failed check returns before any database write, so a
            // partial save cannot happen.
            if ( taxToleranceRange < ExpAppDefaults.MinTaxToleranceRangeValue  || taxToleranceRange > ExpAppDefaults.MaxTaxToleranceRangeValue )
            {
                await DisplayAlert ("Settings", "Tax Processing Tolerance Range cannot be less than " + ExpAppDefaults.MinTaxToleranceRangeValue.ToString () + "% or more than " + ExpAppDefaults.MaxTaxToleranceRangeValue.ToString () + "% for tax extraction to run optimally. Default Tax Tolerance Range being reassigned.", "OK");
                InputTaxToleranceRange.Text = ExpAppDefaults.DefaultTaxToleranceRangeValue;
                return;
            }

            // Answering No keeps the page open with the edited values still in place.
            if (! (await DisplayAlert ("Settings", "You have selected " + _receiptCountry + ". Is this correct?", "Yes", "No")) )
            {
                return;
            }

            string update = String.Empty;

            // There is no WHERE clause, so every OCRSettings row gets the switch state and the
            // alias.
            update = "UPDATE OCRSettings SET OCREntryEnabled  = ?, OCREngineAlias = ?";
            await DataManager.DatabaseConnection.ExecuteAsync (update, _oCREntryEnabled, _oCREngineAlias);

            // ParameterData is a key/value table keyed by ItemAttribute. Values are stored as
            // strings; numbers are formatted "#0.0", so 8 is saved as "8.0".
            update = "UPDATE ParameterData SET ItemValue  = ? WHERE ItemAttribute = ?";
            await DataManager.DatabaseConnection.ExecuteAsync (update, _receiptCountry, ExpAppDefaults.ReceiptCountryAttribute);

            update = "UPDATE ParameterData SET ItemValue  = ? WHERE ItemAttribute = ?";
            await DataManager.DatabaseConnection.ExecuteAsync (update, taxRate.ToString("#0.0"), ExpAppDefaults.DefaultTaxRateAttribute);

            update = "UPDATE ParameterData SET ItemValue  = ? WHERE ItemAttribute = ?";
            await DataManager.DatabaseConnection.ExecuteAsync (update, taxToleranceRange.ToString("#0.0"), ExpAppDefaults.DefaultTaxToleranceRangeAttribute);

            // The page is popped only after all four updates have finished.
            await Navigation.PopAsync ();
        }

        void Handle_OCREntryEnabledToggled (object sender, EventArgs e)
        {
            // Only held in the field here; it reaches the database when the tick is pressed.
            _oCREntryEnabled = ((Switch)sender).IsToggled;
        }

        async void Handle_ManageCategoriesClicked (object sender, EventArgs e)
        {
            // The flag is set before the push so the category page can read it when it is created.
            DataManager.LaunchFromSettings = true;
            await Navigation.PushAsync (new ExpenseCategoryPage ());
        }

        async void Handle_RestoreDefaultCategoriesClicked (object sender, EventArgs e)
        {
            if (! (await DisplayAlert ("Defaults", "This action will replace existing categories with the default ones. Are you sure?", "Yes", "No")) )
            {
                return;
            }

            // The indicator stays up across the awaited restore and is hidden before the
            // completion alert.
            ToggleRunningIndicator (true);
            
            CurrentActivityDisplay.Text = "Restoring default categories....";
            
            await ExpAppDefaults.InitializeExpenseCategories (true);
            
            ToggleRunningIndicator (false);
            
            CurrentActivityDisplay.Text = "";
            
            await DisplayAlert ("Defaults", "Default categories restored.", "OK");
        }

        async void Handle_RestoreDefaultOCRSetupClicked (object sender, EventArgs e)
        {
            if (! (await DisplayAlert ("Defaults", "This action will replace existing OCR setup with the default one. Are you sure?", "Yes", "No")) )
            {
                return;
            }

            ToggleRunningIndicator (true);
            
            CurrentActivityDisplay.Text = "Initializing OCR setup....";
            
            await ExpAppDefaults.InitializeOCRSettings ();
            
            ToggleRunningIndicator (false);
            
            CurrentActivityDisplay.Text = "";
            
            // Moves the switch back to the default to match the reinitialized OCR settings.
            OCREntryEnabled.IsToggled = ExpAppDefaults.DefaultOCREntryEnabled;
            
            await DisplayAlert ("Defaults", "Default OCR setup restored.", "OK");
        }

        async void Handle_ClearTempFilesClicked (object sender, EventArgs e)
        {
            ToggleRunningIndicator (true);
            
            CurrentActivityDisplay.Text   = "Clearing temp files...";

            // Runs on a thread-pool thread so the UI thread stays free to animate the indicator.
            await Task.Run (() => ExpAppDefaults.ClearTempFiles ());

            ToggleRunningIndicator (false);
            
            CurrentActivityDisplay.Text   = "";
            
            await DisplayAlert ("Temp Files", "Temp files cleared... you have been logged out as part of operation.", "OK");
        }

        /// <summary>
        /// Runs on every appearance, including a return from the category page, so the values are
        /// reloaded from the database each time.
        /// </summary>
        protected override async void OnAppearing ()
        {
            InputReceiptCountryPicker.Title = "Select a Country or \"English Language Receipt\"";

            var ocrEngineSettings = await DataManager.DatabaseConnection.Table<OCRSettings> ().ToListAsync ();

            // Only the first row is used. If the table is empty, DataManager keeps its previous
            // values, and this page shows those.
            foreach ( OCRSettings ocrEngineSetting in ocrEngineSettings )
            {
                DataManager.OCREntryEnabled  = ocrEngineSetting.OCREntryEnabled;
                DataManager.OCREngineAlias   = ocrEngineSetting.OCREngineAlias;
                // Finds the engine in the OCREngineOption dictionary by the stored alias.
                DataManager.OCREngine        = ExpAppDefaults.OCREngineOption[ocrEngineSetting.OCREngineAlias];

                break;
            }

            OCREntryEnabled.IsToggled   = DataManager.OCREntryEnabled;
            _oCREntryEnabled            = DataManager.OCREntryEnabled;
            _oCREngineAlias             = DataManager.OCREngineAlias;

            // Cleared first so that repeated appearances do not add the countries twice.
            InputReceiptCountryPicker.Items.Clear ();
            foreach ( var receiptCountryData in ExpAppDefaults.ReceiptCountryList )
            {
                InputReceiptCountryPicker.Items.Add (receiptCountryData.CountryOfReceipt);
            }

            // Checks sqlite_master for the table. If it is missing, the defaults above are used
            // instead of querying.
            string selectStmt = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";
            int tableExists = await DataManager.DatabaseConnection.ExecuteScalarAsync<int> (selectStmt);

            string taxRate            = ExpAppDefaults.DefaultTaxRateValue;
            string taxToleranceRange  = ExpAppDefaults.DefaultTaxToleranceRangeValue;
            string countryOfReceipt   = ExpAppDefaults.ReceiptCountryValue;

            if ( tableExists > 0 )
            {
                // Each attribute is read as a single row; FirstAsync takes the first match.
                var paraMeter = await DataManager.DatabaseConnection.Table<ParameterData> ().Where (i => i.ItemAttribute == ExpAppDefaults.DefaultTaxRateAttribute).FirstAsync ();
                taxRate            = paraMeter.ItemValue;

                paraMeter          = await DataManager.DatabaseConnection.Table<ParameterData> ().Where (i => i.ItemAttribute == ExpAppDefaults.DefaultTaxToleranceRangeAttribute).FirstAsync ();
                taxToleranceRange  = paraMeter.ItemValue;

                paraMeter          = await DataManager.DatabaseConnection.Table<ParameterData> ().Where (i => i.ItemAttribute == ExpAppDefaults.ReceiptCountryAttribute).FirstAsync ();
                countryOfReceipt   = paraMeter.ItemValue;
            }

            _taxRate = taxRate;
            // Keeps the stored rate for the general entry only; a specific country's rate always
            // comes from the list.
            if ( countryOfReceipt == ExpAppDefaults.CountryGeneral )
                _genericTaxRate = _taxRate;
            else
                _genericTaxRate = String.Empty;

            // The tax-rate box is not set here. It is filled when the selected index changes, from
            // _taxRate or _genericTaxRate.
            InputReceiptCountryPicker.SelectedItem   = countryOfReceipt;
            InputTaxToleranceRange.Text              = taxToleranceRange;

            base.OnAppearing ();
        }

        async void Handle_ResetDatabaseClicked (object sender, EventArgs e)
        {
            // Two confirmations are required because the data is deleted.
            if (! (await DisplayAlert ("Reset", "This action will delete all stored data. Are you sure?", "Yes", "No")) )
            {
                return;
            }

            if (! (await DisplayAlert ("Reset", "Are you really sure?", "Yes", "No")) )
            {
                return;
            }

            ToggleRunningIndicator (true);
            
            CurrentActivityDisplay.Text = "Reseting database and filesystem....";
            
            // The order matters: storage is wiped first, then categories, parameters and the
            // default expense group are recreated on top of it.
            await ExpAppDefaults.ResetDatabaseAndFiles ();
            
            await ExpAppDefaults.InitializeExpenseCategories (true);
            
            await ExpAppDefaults.InitializeParameterData (true);
            
            await ExpAppDefaults.CreateDefaultExpenseGroup (true);
            
            ToggleRunningIndicator (false);
            
            CurrentActivityDisplay.Text = "";
            
            await DisplayAlert ("Reset", "Database and filesystem reset.", "OK");
        }

        async void Handle_RestoreFactoryDefaultsClicked (object sender, EventArgs e)
        {
            if (! (await DisplayAlert ("Reset", "This action will delete all stored data and reset all settings to their default values. Are you sure?", "Yes", "No")) )
            {
                return;
            }

            if (! (await DisplayAlert ("Reset", "Are you really sure?", "Yes", "No")) )
            {
                return;
            }

            ToggleRunningIndicator (true);

            CurrentActivityDisplay.Text = "";
            CurrentActivityDisplay.Text = "Clearing temp files....";
            // Temp files are cleared before the database reset. For the Task.Run calls that wrap
            // async methods, awaiting waits for the inner task to finish.
            await Task.Run(() => ExpAppDefaults.ClearTempFiles());

            CurrentActivityDisplay.Text = "Reseting database and filesystem....";
            await Task.Run(() => ExpAppDefaults.ResetDatabaseAndFiles());
            await Task.Run(() => ExpAppDefaults.InitializeExpenseCategories (true));
            await Task.Run(() => ExpAppDefaults.InitializeParameterData (true));
            await Task.Run(() => ExpAppDefaults.CreateDefaultExpenseGroup (true));
            
            CurrentActivityDisplay.Text = "";
            CurrentActivityDisplay.Text = "Initializing OCR setup....";
            // The OCR setup is reinitialized last, after the database and the defaults have been
            // rebuilt.
            await ExpAppDefaults.InitializeOCRSettings ();

            CurrentActivityDisplay.Text = "";

            ToggleRunningIndicator (false);

            // Only the switch display is reset here; the tick handler saves whatever the switch
            // handler last stored.
            OCREntryEnabled.IsToggled = ExpAppDefaults.DefaultOCREntryEnabled;
            
            await DisplayAlert ("Reset", "Factory Reset completed.", "OK");
        }

        public SettingsPage ()
        {
            // Builds the XAML controls that every handler above refers to.
            InitializeComponent ();
        }
    }
}
