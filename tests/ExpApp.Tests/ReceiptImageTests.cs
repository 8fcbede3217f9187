/*
 * These tests drive the app's receipt image flows through scripted screen steps. They then check
 * the result in three places: the image files under FilesFolder/ExpApp, the ImageReference column
 * of ExpenseEntry, and the screen text that Do returns. ImageFile gives the path where a saved
 * image is expected, NewReceipt opens an empty receipt form, and Made prepares an input file for
 * the gallery picker. The cases cover camera staging, gallery acceptance and naming, refused
 * formats, a failed save, zoom gestures, group import and deletion.
 */
using System.Collections.Generic;
using System.IO;
using Android.App;
using Xunit;

namespace ExpApp.Tests
{
    public class ReceiptImageTests : PhoneTest
    {
        /// <summary>
        /// The result is compared as a string with ImageReference, so it must be built exactly as
        /// the stored path is.
        /// </summary>
        string ImageFile(string name)
        {
            return Path.Combine(FilesFolder, "ExpApp", name);
        }

        string NewReceipt()
        {
            // The steps run in order, and the returned text is the empty receipt form, which the
            // camera test checks for its no-image label.
            return Do("tap Receipt Groups", "OK", "row 1", "OK", "tap +");
        }

        // A file of the test's own: the bytes of one data file under another name, or a GIF.
        string Made(string name, string bytesFrom)
        {
            // The file lands in Phone.DataFolder under the given name, so the name controls the
            // extension the picker sees. File.Copy without overwrite throws if the name already
            // exists, so each name is used once per test.
            string path = Path.Combine(Phone.DataFolder, name);
            if (bytesFrom == null)
            {
                // With no source file, a fixed byte array is written, so this case needs no data
                // file.
                File.WriteAllBytes(path, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0, 0, 0, 0x3B });
            }
            else
            {
                // Copying lets header and name disagree, for example "text.jpg" holding the bytes
                // of notes.txt.
                File.Copy(DataFile(bytesFrom), path);
            }
            return path;
        }

        [Fact]
        public void CameraPhotoIsStagedShownAndSavedWithoutExtraction()
        {
            Assert.Contains("label: No receipt image", NewReceipt());
            // This is the staging path the camera photo is expected at before the receipt is
            // saved.
            string staged = Path.Combine(FilesFolder, "Pictures", "StagingExpApp", "StagingExpAppImage.jpg");
            string screen = Do("tap SnapImage", DataFile("photo2.jpg"));
            Assert.Contains("image InputImage: " + staged, screen);
            Assert.DoesNotContain("alert", screen);
            // Ticking saves the receipt: the staged file must be gone and a copy must exist in
            // ExpApp, numbered 0 to match entry ID 0.
            Do("tap check.webp");
            Assert.False(File.Exists(staged));
            Assert.True(File.Exists(ImageFile("ExpAppImage_0.jpeg")));
            Assert.Equal(ImageFile("ExpAppImage_0.jpeg"), Scalar<string>("SELECT ImageReference FROM ExpenseEntry WHERE ID = 0"));
            // Reopening the first row must show the saved copy, not the staging path.
            Assert.Contains("image InputImage: " + ImageFile("ExpAppImage_0.jpeg"), Do("row 1"));
        }

        // Accepted by the file's header, named by its extension.
        [Theory]
        [InlineData("photo3.bmp", "photo3.bmp", "ExpAppImage_0.bmp")]
        [InlineData("receipt.png", "receipt.png", "ExpAppImage_0.png")]
        [InlineData("jpeg-named.png", "photo2.jpg", "ExpAppImage_0.png")]
        public void GalleryImageIsSavedUnderItsExtension(string name, string bytesFrom, string saved)
        {
            NewReceipt();
            string screen = Do("tap LoadImage", Made(name, bytesFrom));
            // Before saving, a gallery image is shown from Pictures/temp under its original name.
            Assert.Contains("image InputImage: " + Path.Combine(FilesFolder, "Pictures", "temp", name), screen);
            Do("tap check.webp");
            Assert.True(File.Exists(ImageFile(saved)));
            // This query has no WHERE clause, so it relies on the test having created exactly one
            // entry.
            Assert.Equal(ImageFile(saved), Scalar<string>("SELECT ImageReference FROM ExpenseEntry"));
        }

        [Theory]
        [InlineData("notes.txt", "notes.txt")]
        [InlineData("text.jpg", "notes.txt")]
        [InlineData("made.gif", null)]
        public void GalleryRefusesFilesThatAreNotJpegPngOrBmp(string name, string bytesFrom)
        {
            NewReceipt();
            Assert.Contains("alert \"Image\": Image format not supported.", Do("tap LoadImage", Made(name, bytesFrom)));
            Assert.Contains("image InputImage: none", Do("OK"));
            Do("tap check.webp");
            // A refused image leaves ImageReference as an empty string, and nothing is written to
            // ExpApp.
            Assert.Equal("", Scalar<string>("SELECT ImageReference FROM ExpenseEntry"));
            Assert.Empty(Directory.GetFiles(Path.Combine(FilesFolder, "ExpApp")));
            Assert.Contains("label: No receipt image", Do("row 1"));
        }

        // An image that cannot be saved keeps the receipt open with what was entered
        [Fact]
        public void ReceiptWhoseImageCannotBeSavedStaysOpen()
        {
            NewReceipt();
            // A directory created at the exact target path makes the image save fail.
            Directory.CreateDirectory(ImageFile("ExpAppImage_0.png"));
            Do("tap LoadImage", DataFile("receipt.png"), "type InputMerchant Kedai");
            Assert.Contains("alert \"Image Error\": " + ExpApp.MessageHelper.ImageRetakeReloadMessage, Do("tap check.webp"));
            // After the error, the app stays on the Enter Receipt form rather than leaving it.
            Assert.StartsWith("== Enter Receipt ==", Do("OK"));
            // Removing the directory lets the second tick succeed. The stored merchant proves that
            // the text typed before the failure was kept.
            Directory.Delete(ImageFile("ExpAppImage_0.png"));
            Do("tap check.webp");
            Assert.Equal("Kedai", Scalar<string>("SELECT Merchant FROM ExpenseEntry"));
        }

        [Fact]
        public void PinchZoomsAndDoubleTapMaximizesOrRecenters()
        {
            NewReceipt();
            Do("tap LoadImage", DataFile("receipt.png"));
            // The zoom factor is multiplied by the pinch but kept at no less than one. From x2,
            // pinching 0.25 would give 0.5, and the screen shows x1. A double tap then goes from
            // x1 to x3 and back again.
            Assert.Contains("zoom: x2", Do("pinch 2"));
            Assert.Contains("zoom: x1", Do("pinch 0.25"));
            Assert.Contains("zoom: x3", Do("doubletap"));
            Assert.Contains("zoom: x1", Do("doubletap"));
        }

        [Fact]
        public void GroupImportCreatesOneReceiptPerImageInANewCategory()
        {
            // These steps add a Fuel category from the picker and leave it selected for the
            // import.
            Do("tap Receipt Groups", "OK", "row 1", "OK", "tap Import", "pick ExpenseCategoryPickList + (Add Category)",
                "tap plus.webp", "type InputExpenseCategoryName Fuel", "tap check.webp", "row 2");
            Assert.Contains("picker ExpenseCategoryPickList: Fuel", Phone.Screen);
            // Five paths are joined by ';'. The alert names only gone.jpg, and three receipts
            // result.
            string files = string.Join(";", DataFile("photo2.jpg"), DataFile("notes.txt"), DataFile("photo3.bmp"), DataFile("gone.jpg"), DataFile("receipt.png"));
            Assert.Contains("alert \"Group Import\": gone.jpg could not be imported.", Do("tap Import Receipt Images", files));
            string screen = Do("OK");
            Assert.StartsWith("== Default Group ==", screen);
            Assert.Contains("3.  |", screen);
            Assert.Contains("analytics: GroupImportCompleted {NoOfImagesImported=3}", screen);
            // Numbering counts imported images in order, not positions in the list. photo2 becomes
            // _0.jpeg, photo3 becomes _1.bmp, and receipt.png, fifth in the list, becomes _2.png.
            Assert.Equal(new[] { ImageFile("ExpAppImage_0.jpeg"), ImageFile("ExpAppImage_1.bmp"), ImageFile("ExpAppImage_2.png") },
                Query<ExpenseEntry>("SELECT * FROM ExpenseEntry WHERE Category = 'Fuel' ORDER BY ID").ConvertAll(e => e.ImageReference));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(FilesFolder, "ExpApp")).Length);
            // The group's ExpenseEntryCount must follow the import, here 3.
            Assert.Equal(3, Scalar<int>("SELECT ExpenseEntryCount FROM ExpenseGroup"));
        }

        [Fact]
        public void DeletingAReceiptOrAGroupRemovesItsImages()
        {
            var log = new List<string>();
            // The list is touched only under a lock, both in the callback and in the assertion
            // below.
            AndroidDevice.Log = (tag, text) => { lock (log) { log.Add(tag + ": " + text); } };
            Do("tap Receipt Groups", "OK", "tap plus.webp", "type InputExpenseGroupName Trip", "tap check.webp", "row 2", "OK",
                "tap Import", "tap Import Receipt Images", DataFile("photo3.bmp") + ";" + DataFile("receipt.png"));
            // Deleting the first receipt removes only its bmp file and logs a cache invalidation
            // for that path. The png of the second receipt stays.
            Do("hold 1 Delete", "Yes");
            Assert.False(File.Exists(ImageFile("ExpAppImage_0.bmp")));
            lock (log)
            {
                Assert.Contains("FFImageLoading: InvalidateCache All " + ImageFile("ExpAppImage_0.bmp"), log);
            }
            Assert.True(File.Exists(ImageFile("ExpAppImage_1.png")));
            // Going back and deleting the group's row removes its remaining image, and no entries
            // are left in any group.
            Do("back", "hold 2 Delete", "Yes");
            Assert.False(File.Exists(ImageFile("ExpAppImage_1.png")));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));
        }
    }
}
