/*
 * Exercises the three export options and the export reminder, using a group named "Travel, Trip"
 * and checking the shared paths and the CSV, ZIP and PDF files written under FilesFolder. Two
 * tests call ShareAndroid.CreateOutputFiles directly with entries, one output path per format and
 * an option string, and read success and the error from its out parameters. The expected rows fix
 * the rules: no commas in any field, dates as dd/MM/yyyy, dot decimals in every culture, and image
 * names built from merchant, date and a number. ImagesAt finds where a PDF page draws its images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ExpApp.Droid;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace ExpApp.Tests
{
    public class ExportTests : PhoneTest
    {
        const string Header = "Group,Date,Merchant,Category,Amount,Tax,Notes,Receipt Image File";

        /// <summary>
        /// The name "Travel, Trip" loses both its comma and its space in the file name, though the
        /// CSV rows keep the space.
        /// </summary>
        string Stem
        {
            get { return Path.Combine(FilesFolder, "ExpApp_TravelTrip"); }
        }

        void OpenNewGroup()
        {
            Do("tap Receipt Groups", "OK", "tap plus.webp", "type InputExpenseGroupName Travel, Trip", "tap check.webp", "row 2", "OK");
        }

        string AddReceipt(string merchant, string amount, string image = null, string date = "2024-03-14")
        {
            Do("tap +");
            if (image != null)
            {
                Do("tap LoadImage", DataFile(image));
            }
            return Do("type InputMerchant " + merchant, "type InputAmount " + amount, "pick InputExpenseCategoryPickList No Category", "date InputDate " + date, "tap check.webp");
        }

        // Two receipts with images (one with commas in its fields) and one without
        void OpenGroupWithThreeReceipts()
        {
            OpenNewGroup();
            Do("tap +", "tap LoadImage", DataFile("receipt.png"), "type InputMerchant Kedai, Maju", "type InputAmount 12.50",
                "type InputGstVat 0.71", "type InputNotes lunch, team", "pick InputExpenseCategoryPickList Meals", "date InputDate 2024-03-12", "tap check.webp");
            AddReceipt("Cafe Two", "7.25", "photo2.jpg", "2024-03-13");
            AddReceipt("No Image Shop", "3");
        }

        string Export(string option)
        {
            Assert.Contains("action sheet \"Select an Export Option\"", Do("tap ExportReportImage"));
            return Do(option);
        }

        [Fact]
        public void CsvOnlyWritesTheEntriesAndSharesTheCsv()
        {
            OpenGroupWithThreeReceipts();
            string screen = Export("Entries(csv) only");

            Assert.Contains("share \"ExpApp Export\": text/csv " + Stem + ".csv", screen);
            // Amounts drop trailing zeros (12.50 becomes 12.5, 3 stays 3) and a missing tax is
            // written as 0. The image loaded as photo2.jpg is named with .jpeg, and a receipt
            // without an image gets "No receipt image".
            Assert.Equal(new[]
            {
                Header,
                "Travel Trip,12/03/2024,Kedai Maju,Meals,12.5,0.71,lunch team,Kedai-Maju12-03-2024_0.png",
                "Travel Trip,13/03/2024,Cafe Two,No Category,7.25,0,,Cafe-Two13-03-2024_1.jpeg",
                "Travel Trip,14/03/2024,No Image Shop,No Category,3,0,,No receipt image"
            }, File.ReadAllLines(Stem + ".csv"));
            Assert.False(File.Exists(Stem + ".pdf"));
        }

        [Fact]
        public void CsvZipHoldsTheImagesAndTheLinkedCsvAndSharesTheZip()
        {
            OpenGroupWithThreeReceipts();
            string screen = Export("Entries(csv) & receipts(zip)");

            Assert.Contains("share \"ExpApp Export\": application/zip " + Stem + ".zip", screen);
            Assert.False(File.Exists(Stem + ".csv"));
            Assert.False(File.Exists(Stem + ".pdf"));
            using var zip = ZipFile.OpenRead(Stem + ".zip");
            // The images come first in entry order and the CSV comes last.
            Assert.Equal(new[] { "Kedai-Maju12-03-2024_0.png", "Cafe-Two13-03-2024_1.jpeg", "ExpApp_TravelTrip.csv" }, zip.Entries.Select(e => e.FullName));
            using (var image = new MemoryStream())
            {
                zip.Entries[1].Open().CopyTo(image);
                // The JPEG is stored byte for byte, not re-encoded.
                Assert.Equal(File.ReadAllBytes(DataFile("photo2.jpg")), image.ToArray());
            }
            // RemoveEmptyEntries drops a trailing empty line, leaving the header and three rows.
            string[] csv = new StreamReader(zip.Entries[2].Open()).ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, csv.Length);
            // Inside the zip, the image column becomes a HYPERLINK formula to the image's path
            // relative to the CSV.
            Assert.EndsWith(",=HYPERLINK(\".\\Kedai-Maju12-03-2024_0.png\")", csv[1]);
            Assert.EndsWith(",=HYPERLINK(\".\\Cafe-Two13-03-2024_1.jpeg\")", csv[2]);
        }

        [Fact]
        public void CsvPdfWritesBothAndSharesBoth()
        {
            OpenGroupWithThreeReceipts();
            string screen = Export("Entries(csv) & receipts(pdf)");

            Assert.Contains("share \"ExpApp Export\": */* " + Stem + ".pdf, " + Stem + ".csv", screen);
            Assert.Equal(4, File.ReadAllLines(Stem + ".csv").Length);
            var pdf = PdfReader.Open(Stem + ".pdf", PdfDocumentOpenMode.ReadOnly);
            Assert.Equal(1, pdf.PageCount);
            // One page holds both images, and the receipt without an image adds nothing.
            Assert.Equal(2, ImagesAt(pdf.Pages[0]).Count);
        }

        [Fact]
        public void EmptyGroupCancelAndFailure()
        {
            // "row 1" is Default Group, which has no entries yet, as the ExpApp_DefaultGroup stem
            // below shows.
            Do("tap Receipt Groups", "OK", "row 1", "OK");
            Assert.Contains("alert \"Expenses\": No entries found.", Do("tap ExportReportImage"));
            Do("OK");
            AddReceipt("Solo", "1");
            string screen = Export("Cancel");
            Assert.DoesNotContain("share", screen);
            Assert.Empty(Directory.GetFiles(FilesFolder, "ExpApp_*"));

            // No receipt image to place: the PDF's one page says so, and both files are shared
            string stem = Path.Combine(FilesFolder, "ExpApp_DefaultGroup");
            screen = Export("Entries(csv) & receipts(pdf)");
            Assert.Contains("share \"ExpApp Export\": */* " + stem + ".pdf, " + stem + ".csv", screen);
            Assert.Equal(1, PdfReader.Open(stem + ".pdf", PdfDocumentOpenMode.ReadOnly).PageCount);

            // ShareAndroid's error is shown instead of sharing
            File.Delete(stem + ".zip");
            Directory.CreateDirectory(stem + ".zip");
            screen = Export("Entries(csv) & receipts(pdf)");
            Assert.Contains("alert \"Export\": ", screen);
            Assert.DoesNotContain("share", screen);

            // the failed export left no file open: it runs again once the zip's place is free
            Directory.Delete(stem + ".zip");
            Do("OK");
            Assert.Contains("share \"ExpApp Export\": */* " + stem + ".pdf, " + stem + ".csv", Export("Entries(csv) & receipts(pdf)"));
        }

        [Fact]
        public void ReminderToastOnceADayForMoreThanThreeReceipts()
        {
            // a phone whose date separator is a dot
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("de-DE");
            try
            {
                OpenNewGroup();
                AddReceipt("One", "1");
                AddReceipt("Two", "2");
                Assert.DoesNotContain("toast:", AddReceipt("Three", "3"));
                // Three receipts give no toast and the fourth does, so the reminder needs more
                // than three.
                Assert.Contains("toast: Remember to export your receipts regularly.", AddReceipt("Four", "4"));
                string today = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                // The date is stored as MM/dd/yyyy in the invariant culture even under de-DE,
                // whose own separator is a dot.
                Assert.Equal(today, Scalar<string>("SELECT ItemValue FROM ParameterData WHERE ItemAttribute = 'ExportReminderDate'"));

                // Reopening the group on the same day shows no toast, while moving the stored date
                // back one day brings the toast back.
                Assert.DoesNotContain("toast:", Do("back", "row 2"));
                DataManager.DatabaseConnection.ExecuteAsync("UPDATE ParameterData SET ItemValue = ? WHERE ItemAttribute = 'ExportReminderDate'", DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)).Wait();
                Assert.Contains("toast: Remember to export your receipts regularly.", Do("back", "row 2"));
            }
            finally
            {
                // Resetting DefaultThreadCurrentCulture here keeps later tests from running under
                // de-DE.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void CsvFieldsDropCommasAndNameImagesByMerchantAndDate()
        {
            // a phone whose decimal separator is a comma writes the same file
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("fr-FR");
            var entries = new List<ExpenseEntry>
            {
                new ExpenseEntry { ExpenseGroupName = "A,B", Merchant = "Ali's Cafe, Ltd", Category = "Food, Drink", Notes = "x,y,z",
                    ExpenseDate = new DateTime(2024, 1, 5), Amount = 10, GstVat = 0.6, ImageReference = "/no/such/ExpApp_Image_7.jpg" },
                new ExpenseEntry { Merchant = "", ExpenseDate = new DateTime(2024, 12, 31), Amount = 2.75 }
            };
            string csv = Path.Combine(FilesFolder, "rules.csv");
            // The option "CSV" writes only the CSV, and error is shown as the assert message when
            // ok is false.
            new ShareAndroid().CreateOutputFiles(entries, csv, csv + ".zip", csv + ".pdf", "CSV", out bool ok, out string error);
            // The culture is reset before the asserts, so a failing assert cannot leave fr-FR set.
            CultureInfo.DefaultThreadCurrentCulture = null;

            Assert.True(ok, error);
            // Under fr-FR the amounts still use a dot (0.6, 2.75), and commas vanish from the
            // group, merchant, category and notes. The image name also drops the apostrophe, turns
            // spaces into hyphens and adds the date as dd-MM-yyyy. It keeps the 7 and the .jpg of
            // ExpApp_Image_7.jpg though that file does not exist. The second entry's empty
            // merchant and unset group and category give empty fields.
            Assert.Equal(new[]
            {
                Header,
                "AB,05/01/2024,Ali's Cafe Ltd,Food Drink,10,0.6,xyz,Alis-Cafe-Ltd05-01-2024_7.jpg",
                ",31/12/2024,,,2.75,0,,No receipt image"
            }, File.ReadAllLines(csv));
        }

        [Fact]
        public void PdfPlacesFourImagesAPageAndAFifthStartsANewPage()
        {
            string folder = Path.Combine(FilesFolder, "ExpApp");
            var entries = new List<ExpenseEntry>();
            // Five entries with a copy of receipt.png alternate with five whose reference is empty
            // or, when i is 2, a path to a file never created.
            for (int i = 1; i <= 5; i++)
            {
                string image = Path.Combine(folder, "ExpAppImage_" + i + ".png");
                File.Copy(DataFile("receipt.png"), image);
                entries.Add(new ExpenseEntry { Merchant = "M" + i, ExpenseDate = DateTime.Today, ImageReference = image });
                // receipts without an image file take no place
                entries.Add(new ExpenseEntry { Merchant = "N" + i, ExpenseDate = DateTime.Today, ImageReference = i == 2 ? Path.Combine(folder, "ExpAppImage_9.png") : "" });
            }
            string pdfPath = Path.Combine(FilesFolder, "layout.pdf");
            new ShareAndroid().CreateOutputFiles(entries, pdfPath + ".csv", pdfPath + ".zip", pdfPath, "CSVPDF", out bool ok, out string error);

            Assert.True(ok, error);
            var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly);
            Assert.Equal(2, pdf.PageCount);
            // Four images fill the first page at the listed corners, and the fifth starts the
            // second page at the first corner.
            Assert.Equal(new[] { "20 50", "300 50", "20 450", "300 450" }, ImagesAt(pdf.Pages[0]));
            Assert.Equal(new[] { "20 50" }, ImagesAt(pdf.Pages[1]));
        }

        // Lower-left corners of the images drawn on the page, and one label per image
        static List<string> ImagesAt(PdfSharpCore.Pdf.PdfPage page)
        {
            // CreateSingleContent joins the page's content streams, and UnfilteredValue gives
            // their decoded bytes, read as ASCII so the operators can be matched as text.
            string content = System.Text.Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            // Each image is drawn with a cm matrix right before its Do, and the two operands just
            // before cm are that matrix's translation, such as "20 50".
            var corners = Regex.Matches(content, @"(\S+) (\S+) cm /I\d+ Do").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToList();
            // Each Tj operator counts as one label, so the page must show exactly as many labels
            // as images.
            Assert.Equal(corners.Count, Regex.Matches(content, @"\bTj\b").Count);
            return corners;
        }
    }
}
