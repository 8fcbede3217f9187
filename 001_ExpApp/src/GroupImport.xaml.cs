/*
 * Imports image files the user picks into a named expense group: each image is copied into device
 * storage and gets its own ExpenseEntry row. On appearing, the page fills the category picker from
 * the ExpenseCategory table, reapplies a selection passed back through DataManager flags, and
 * checks storage read permission. Picking the add-category item opens ExpenseCategoryPage; picking
 * any other item sets the category given to every entry the import creates. The import loop reuses
 * _iD, _imageReference and the category field for each image, then updates the group's entry count
 * once and closes the page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupImport : ContentPage
    {
        /// <summary>
        /// Starts at the no-category value, so an import run before any picker change still has a
        /// category to store.
        /// </summary>
        string _expenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
        string _expenseGroupName;
        int _iD;
        string _imageReference;
        double _amount;
        double _gstVat;
        /// <summary>
        /// Set when an import starts, so a later OnAppearing keeps the picker's current selection
        /// instead of resetting it to the no-category default.
        /// </summary>
        bool _importActivated = false;

        public GroupImport(string expenseGroupName)
        {
            _expenseGroupName = expenseGroupName;
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            Title = _expenseGroupName;

            // Only the name column is selected, which is all the picker needs; other
            // ExpenseCategory properties stay at their defaults.
            string tSQl = "SELECT ExpenseCategoryName FROM ExpenseCategory ";

            var expenseCategoryList = await DataManager.DatabaseConnection.QueryAsync<ExpenseCategory>(tSQl);

            if (expenseCategoryList != null && expenseCategoryList.Count > 0)
            {
                expenseCategoryList = expenseCategoryList.OrderBy(o => o.ExpenseCategoryName).ToList();
            }

            ExpenseCategoryPickList.Items.Clear();

            foreach (ExpenseCategory expenseCategoryListItem in expenseCategoryList)
            {
                ExpenseCategoryPickList.Items.Add(expenseCategoryListItem.ExpenseCategoryName);
            }

            // Appended after the sorted names, so the add-category entry is always the last item.
            ExpenseCategoryPickList.Items.Add(DataManager.PickListAddCategoryMessage);

            // When the DataManager flag shows a category was chosen, that name is selected and the
            // flag is cleared, so the next appearance does not apply it again.
            if (DataManager.PickListItemSelected)
            {
                if (DataManager.SelectedExpenseCategoryName == ExpAppDefaults.NoCategoryAttribute)
                {
                    ExpenseCategoryPickList.SelectedItem = ExpAppDefaults.NoCategoryAttribute;
                }
                else
                {
                    ExpenseCategoryPickList.SelectedItem = DataManager.SelectedExpenseCategoryName;
                }

                if (DataManager.PickListItemSelected)
                {
                    DataManager.PickListItemSelected = false;
                }
            }
            else
            {
                if (!_importActivated)
                {
                    ExpenseCategoryPickList.SelectedItem = ExpAppDefaults.NoCategoryAttribute;
                }
            }

            base.OnAppearing();

            // storage read permission check
            var fileReadCapability = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

            // If permission is missing and the request is also refused, the user is alerted and
            // the page is popped.
            if (fileReadCapability != PermissionStatus.Granted)
            {
                var fileReadRequest = await Permissions.RequestAsync<Permissions.StorageRead>();

                if (fileReadRequest != PermissionStatus.Granted)
                {
                    await DisplayAlert("Group Import", "Group Import requires storage read capability to be granted.", "OK");
                    await Navigation.PopAsync();
                }
            }

        }


        async void Handle_ExpenseCategoryPickerIndexChanged(object sender, EventArgs e)
        {
            int selectedIndex = ((Picker)sender).SelectedIndex;
            // The index is -1 when the picker has no selection, for example right after its items
            // are cleared in OnAppearing.
            if (selectedIndex != -1)
            {
                if (ExpenseCategoryPickList.Items[selectedIndex] == DataManager.PickListAddCategoryMessage)
                {
                    // Resets the shared flags before opening the category page, so this page falls
                    // back to no category unless the flag is set again.
                    DataManager.LaunchFromSettings = false;
                    DataManager.PickListItemSelected = false;
                    DataManager.SelectedExpenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
                    await Navigation.PushAsync(new ExpenseCategoryPage());
                }
                else
                {
                    // Stored here and read by the import for every entry it creates.
                    _expenseCategoryName = ExpenseCategoryPickList.Items[selectedIndex];
                }
            }
        }

        async void Handle_ImportReceiptImages(object sender, EventArgs e)
        {
            int noOfImagesImported = 0;
            try
            {

                _importActivated = true;

                ToggleRunningIndicator(true, "Creating receipt entries...");

                // A null result makes the foreach throw, and the outer catch handles it.
                var images = await FilePicker.PickMultipleAsync();

                // Counts only images whose insert completed; it starts at 1 and so runs one ahead
                // of the success count.
                int receiptCounter = 1;

                // Cleared so the list holds only the images added by this run.
                DataManager.UpdatedImageReferenceList.Clear();

                foreach (var archiveImage in images)
                {
                    // Files whose names do not end in one of the accepted image suffixes are
                    // skipped without an alert and are not counted.
                    if (archiveImage != null)
                    {
                        // validate archive image
                        if (archiveImage.FileName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) ||
                            archiveImage.FileName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) ||
                            archiveImage.FileName.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
                            archiveImage.FileName.EndsWith("bmp", StringComparison.OrdinalIgnoreCase))
                        {

                            // Each file has its own try, so one failed image shows an alert and
                            // the loop moves on to the next.
                            try
                            {

                                string imageExtension;

                                string imageMIMEType = DependencyService.Get<IShare>().GetMIMEType(archiveImage.FullPath);

                                // The MIME type's slashes and hyphens become underscores, and the
                                // text after the last underscore is the extension: "image/jpeg"
                                // becomes "image_jpeg" and then "jpeg", and "image/x-ms-bmp"
                                // becomes "bmp".
                                imageMIMEType = Regex.Replace(imageMIMEType, @"/|-", "_");

                                imageExtension = imageMIMEType.Substring(imageMIMEType.LastIndexOf("_") + 1);

                                // routine obtains the currently stored ID and increases it by one

                                int expenseEntryMaxID = await DataManager.GetMaxID("ExpenseEntry");

                                // Each insert finishes before the next GetMaxID call, so IDs rise
                                // by one per image; with an existing maximum of 7, three images
                                // get 8, 9 and 10.
                                if (expenseEntryMaxID == DataManager.NoID)
                                {
                                    _iD = DataManager.FirstID;
                                }
                                else
                                {
                                    _iD = expenseEntryMaxID + 1;
                                }

                                // With ID 8 and a jpeg type, this gives "ExpAppImage_8.jpeg"
                                // inside the ExpApp folder.
                                string imageFileName = "ExpAppImage_" + _iD.ToString() + "." + imageExtension;
                                string imageFolderPath = System.IO.Path.Combine(DataManager.DeviceFolderName, "ExpApp");

                                // read image data using file stream
                                byte[] imageData;

                                // The whole file is read into memory with one Read call, using its
                                // length as the buffer size.
                                using (System.IO.Stream fileData = File.OpenRead(archiveImage.FullPath))
                                {
                                    long imageDataLength = fileData.Length;
                                    imageData = new byte[imageDataLength];
                                    fileData.Read(imageData, 0, (int)imageDataLength);
                                }

                                // write image data to the device
                                await DataManager.WriteFile(imageFolderPath, imageFileName, imageData);

                                _imageReference = System.IO.Path.Combine(imageFolderPath, imageFileName);

                                // A null or whitespace-only category is stored as the no-category
                                // value; otherwise the trimmed name is used.
                                if (_expenseCategoryName == null)
                                {
                                    _expenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
                                }
                                else
                                {
                                    _expenseCategoryName = _expenseCategoryName.Trim();

                                    if (_expenseCategoryName.Count() == 0)
                                    {
                                        _expenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
                                    }
                                }

                                // add the imported image to the receipt image list
                                DataManager.UpdatedImageReferenceList.Add(_imageReference);

                                var nextExpenseEntry = new ExpenseEntry
                                {
                                    ID = _iD,
                                    ExpenseGroupName = _expenseGroupName,
                                    ImageReference = _imageReference,
                                    ExpenseDate = DateTime.Today,
                                    Merchant = string.Empty,
                                    Category = _expenseCategoryName,
                                    Amount = _amount,
                                    GstVat= _gstVat,
                                    Notes = string.Empty
                                };

                                // Shows the number of the receipt being created now, which counts
                                // successful entries only.
                                CurrentActivity.Text = "Creating receipt entry " + receiptCounter.ToString() + "...";

                                await DataManager.DatabaseConnection.InsertAsync(nextExpenseEntry);

                                // Adds 250 ms per image, so 20 images take at least 5 seconds more
                                // than the work itself.
                                await Task.Delay(250);

                                receiptCounter++;

                            }
                            catch
                            {
                                // The counter is not advanced, so a failed file is left out of the
                                // reported total.
                                await DisplayAlert("Group Import", archiveImage.FileName + " could not be imported.", "OK");
                            }

                        }

                    }

                }

                // Three successful inserts leave the counter at 4, which gives 3.
                noOfImagesImported = receiptCounter - 1;

                // performance improvement - update the expense entry count outside the loop
                await DataManager.UpdateExpenseEntryCount(_expenseGroupName);

                ToggleRunningIndicator(false, string.Empty);

            }
            catch
            {
                // A failure anywhere outside the per-file try clears the flag, and control still
                // goes on to the analytics call and the pop.
                _importActivated = false;
            }

            try
            {
                // Failures in the analytics call are swallowed, so the page still closes.
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("GroupImportCompleted", "NoOfImagesImported", noOfImagesImported.ToString());
            }
            catch
            {
                // no error action has been set
            }

            // Runs whether or not the import succeeded, returning to the previous page.
            await Navigation.PopAsync();

        }

        /// <summary>
        /// Shows or hides the spinner and the status label together, with the label text set by the
        /// caller.
        /// </summary>
        void ToggleRunningIndicator(bool state, string currentActivity)

        {

            RunIndicator.IsEnabled = state;
            RunIndicator.IsVisible = state;
            RunIndicator.IsRunning = state;

            CurrentActivity.IsEnabled = state;
            CurrentActivity.IsVisible = state;
            CurrentActivity.Text = currentActivity;

        }

    }

}
