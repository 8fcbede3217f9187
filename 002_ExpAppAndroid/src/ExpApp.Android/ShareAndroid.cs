/*
 * Builds export files from a list of expense entries and hands them to other Android apps through
 * a share chooser. CreateOutputFiles writes one CSV row per entry. Depending on the output option
 * ("CSV", "CSVZIP" or "CSVPDF"), it also writes a ZIP with image entries and lays receipt images
 * four to a page in an A4 PDF. The PDF is deleted unless the option is CSVPDF, and with CSVZIP the
 * CSV is moved into the ZIP. ShareFile is meant to run afterwards with the same paths and option:
 * it turns the expected files into FileProvider content URIs and starts a send-multiple chooser,
 * using the application context captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Webkit;
using AndroidX.Core.Content;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Java.Util.Zip;

[assembly: Xamarin.Forms.Dependency(typeof(ExpApp.Droid.ShareAndroid))]
namespace ExpApp.Droid
{
	public class ShareAndroid : IShare
	{
		/// <summary>
		/// Application context, not an activity, so activities started from it need the NewTask
		/// flags set in ShareFile.
		/// </summary>
		private readonly Context _context;
		/// <summary>
		/// Authority passed to FileProvider.GetUriForFile; it has to match the provider registered
		/// for the app.
		/// </summary>
		private readonly string _fileProvider = "com.bridavel.expapp.fileprovider";

		public ShareAndroid()
		{
			_context = Android.App.Application.Context;
		}

		// Gets the image type from the image file
		public string GetImageType(string filePath)
		{
			BitmapFactory.Options options = new BitmapFactory.Options();
			// Only the header is read, so no pixels are allocated; OutMimeType stays null when the
			// file cannot be decoded.
			options.InJustDecodeBounds = true;
			BitmapFactory.DecodeFile(filePath, options);
			return options.OutMimeType;
		}

		// Gets the MIME type from the file
		public string GetMIMEType(string filePath)
		{
			MimeTypeMap mimeTypeMap = MimeTypeMap.Singleton;
			// Takes the text after the last dot, lower-cased: "export.CSV" gives "csv"; with no
			// dot LastIndexOf returns -1, so the whole path is looked up.
			string ext = filePath.Substring(filePath.LastIndexOf(".") + 1).ToLower();
			var mimeType = mimeTypeMap.GetMimeTypeFromExtension(ext);

			if (mimeType == null)
			{
				mimeType = "application/octet-stream";
			}
			return mimeType;
		}

		// Creates a PDF, ZIP and Text file with entry details (filename as parameters)
		public void CreateOutputFiles(List<ExpenseEntry> expenseEntryList, string textFilePath, string zipFilePath, string pDFFilePath, string outputOption, out bool successful, out string errorMessage)
		{
			// Defaults to success; only the catch block changes these.
			successful = true;
			errorMessage = string.Empty;
			// Declared outside the try so the catch can close whatever was opened before a
			// failure.
			FileStream outputPDFFile = null, outputZipFile = null;
			StreamWriter outputTextFile = null;

			try
			{
				// Open the output PDF file
				var pdfDoc = new Document(PageSize.A4);
				outputPDFFile = File.Open(pDFFilePath, System.IO.FileMode.Create);
				var pdfWriter = PdfWriter.GetInstance(pdfDoc, outputPDFFile);
				pdfWriter.SetPdfVersion(PdfWriter.PDF_VERSION_1_5);
				// 9 is the highest level; full compression writes compressed object streams, which
				// need the PDF 1.5 version set above.
				pdfWriter.CompressionLevel = 9;
				pdfWriter.SetFullCompression();
				pdfDoc.Open();
				Image image;

				// Open the Zip output file
				outputZipFile = File.Open(zipFilePath, System.IO.FileMode.Create);
				// The ZIP is created for every option; with "CSV" it only ever receives empty
				// entries that name the images.
				ZipOutputStream zipOutputStream = new ZipOutputStream(outputZipFile);

				// Write the CSV file column headers
				outputTextFile = new StreamWriter(textFilePath);
				// Eight columns; each row built below writes its fields in this order.
				var csvLine = "Group,Date,Merchant,Category,Amount,Tax,Notes,Receipt Image File";
				outputTextFile.WriteLine(csvLine);

				// imagePosition cycles 1 to 4 through the grid cells of the current PDF page;
				// imageAdded records whether any image reached the PDF.
				var imagePosition = 1;
				var imageAdded = false;

				foreach (var expenseEntry in expenseEntryList)
				{
					// Builds a file-name-friendly merchant: "Corner Shop & Co" loses "&" to become
					// "Corner Shop  Co", then "Corner-Shop--Co"; a null merchant makes
					// Regex.Replace throw and ends the export in the catch.
					var mText = Regex.Replace(expenseEntry.Merchant, @"[^\w\s]", "");
					mText = Regex.Replace(mText, @"\s", "-");
					// Dashes rather than slashes, because a slash in a ZIP entry name creates
					// folders.
					var expDate = expenseEntry.ExpenseDate.ToString("dd-MM-yyyy");

					var imageFileZipEntry = "No receipt image";
					// Check for image entry
					if (!string.IsNullOrEmpty(expenseEntry.ImageReference))
					{
						var imageFileFullPath = expenseEntry.ImageReference;
						// Merchant, date, "_" and the text after the image path's last underscore:
						// ".../IMG_abc.jpg" ends in "_abc.jpg"; a path with no underscore is
						// appended whole.
						imageFileZipEntry = mText + expDate + "_" + imageFileFullPath.Substring(imageFileFullPath.LastIndexOf("_") + 1);
						var attachedImageFile = imageFileFullPath;
						switch (outputOption)
						{
							// Entry with no content, so the ZIP lists image names only.
							case "CSV":
								//No Images - Just create a zip entry
								ZipEntry zipEntryNI = new ZipEntry(imageFileZipEntry);

								zipOutputStream.PutNextEntry(zipEntryNI);
								zipOutputStream.CloseEntry();

								break;
							case "CSVZIP":
								//Create the Zip entry
								ZipEntry zipEntryItem = new ZipEntry(imageFileZipEntry);

								zipOutputStream.PutNextEntry(zipEntryItem);
								// A missing image file still gets a zero-length entry, and its
								// name still goes into the CSV.
								if (File.Exists(imageFileFullPath))
								{
									var b = File.ReadAllBytes(attachedImageFile);
									zipOutputStream.Write(b);
								}

								zipOutputStream.CloseEntry();
								break;
							// An empty ZIP entry as with "CSV", plus the image in the PDF when the
							// file exists.
							case "CSVPDF":
								//Create the Zip entry
								ZipEntry zipEntryItemCF = new ZipEntry(imageFileZipEntry);

								zipOutputStream.PutNextEntry(zipEntryItemCF);
								zipOutputStream.CloseEntry();

								//Create the PDF entry
								if (File.Exists(attachedImageFile))
								{
									//Insert a new page every 4 grid entries
									if (imagePosition == 1)
										pdfDoc.NewPage();

									image = Image.GetInstance(attachedImageFile);
									// Keeps the aspect ratio within a 350 by 350 point box.
									image.ScaleToFit(350, 350);
									image.Border = Image.BOX;
									image.BorderColor = iTextSharp.text.Color.BLACK;
									image.BorderWidth = 5f;

									// Cell 1 places the image at (20,50) and centres its caption
									// at (155,20); cell 2 shifts right by 280, cell 3 up by 400
									// and cell 4 both, giving two columns and two rows on the A4
									// page.
									var tx = 20f;
									var ty = 50f;
									var ix = 155f;
									var iy = 20f;

									var pdfxpos = tx;
									var pdfypos = ty;
									var imgxpos = ix;
									var imgypos = iy;

									if (imagePosition == 2)
									{
										pdfxpos = tx + 280;
										pdfypos = ty;
										imgxpos = ix + 280;
										imgypos = iy;
									}
									if (imagePosition == 3)
									{
										pdfxpos = tx;
										pdfypos = ty + 400;
										imgxpos = ix;
										imgypos = iy + 400;
									}
									if (imagePosition == 4)
									{
										pdfxpos = tx + 280;
										pdfypos = ty + 400;
										imgxpos = ix + 280;
										imgypos = iy + 400;
									}

									// An absolute position keeps Add from flowing the image into
									// the text layout; the caption is drawn separately on the
									// direct content.
									image.SetAbsolutePosition(pdfxpos, pdfypos);
									pdfDoc.Add(image);
									imageAdded = true;

									ColumnText.ShowTextAligned(pdfWriter.DirectContent, iTextSharp.text.Element.ALIGN_CENTER, new Phrase(imageFileZipEntry), imgxpos, imgypos, 0);

									// After the fourth cell the position wraps to 1, so the next
									// image starts a new page.
									if (imagePosition == 4)
									{
										imagePosition = 1;
									}
									else
									{
										imagePosition++;
									}
								}
								break;
							default:
								break;
						}
					}
					var entryFileName = imageFileZipEntry;
					if (outputOption == "CSVZIP")
					{
						// Spreadsheet formula linking to the image beside the CSV, e.g.
						// =HYPERLINK(".\Corner-Shop--Co..._abc.jpg"); both sit at the ZIP root.
						entryFileName = "=HYPERLINK(\".\\" + imageFileZipEntry + "\")";
					}

					var entryGroup = string.Empty;
					if (!string.IsNullOrEmpty(expenseEntry.ExpenseGroupName))
					{
						// Fields are not quoted, so commas are removed to keep columns aligned:
						// "Food, drink" becomes "Food drink".
						entryGroup = Regex.Replace(expenseEntry.ExpenseGroupName, @",", "");
					}

					var entryMerchant = string.Empty;
					if (!string.IsNullOrEmpty(expenseEntry.Merchant))
					{
						entryMerchant = Regex.Replace(expenseEntry.Merchant, @",", "");
					}

					var entryCategory = string.Empty;
					if (!string.IsNullOrEmpty(expenseEntry.Category))
					{
						entryCategory = Regex.Replace(expenseEntry.Category, @",", "");
					}

					var entryNote = string.Empty;
					if (!string.IsNullOrEmpty(expenseEntry.Notes))
					{
						entryNote = Regex.Replace(expenseEntry.Notes, @",", "");
					}
					// Create the text file entry
					var delimiter = ",";
					// Invariant culture keeps "." as the decimal separator, so a comma-decimal
					// locale cannot add extra columns.
					var textFileLine = entryGroup + delimiter + expenseEntry.ExpenseDate.ToString("dd/MM/yyyy") + delimiter + entryMerchant + delimiter + entryCategory + delimiter + expenseEntry.Amount.ToString(CultureInfo.InvariantCulture) + delimiter + expenseEntry.GstVat.ToString(CultureInfo.InvariantCulture) + delimiter + entryNote + delimiter + entryFileName;
					outputTextFile.WriteLine(textFileLine);


				}// End foreach

				// Close the Text file
				outputTextFile.Close();

				// Close the output files
				if (outputOption != "CSVPDF")
				{
					// The PDF is open for every option; a placeholder page lets it close, and the
					// file is deleted just below.
					pdfDoc.NewPage();
					pdfDoc.Add(new Paragraph("dummy"));
				}
				else if (!imageAdded)
				{
					// A PDF needs a page
					pdfDoc.Add(new Paragraph("No receipt image"));
				}

				// Document first so its content is flushed through the writer before the stream
				// closes.
				pdfDoc.Close();
				pdfWriter.Close();
				outputPDFFile.Close();

				if (outputOption != "CSVPDF" && File.Exists(pDFFilePath))
				{
					File.Delete(pDFFilePath);
				}

				// We need to copy the text file to the ZIP file
				if (outputOption == "CSVZIP")
				{
					// Add the text file to the ZIP file
					ZipEntry zipEntryItemTF = new ZipEntry(textFilePath.Substring(textFilePath.LastIndexOf("/") + 1));

					// Stores the CSV at the ZIP root under its own file name, then deletes the
					// loose copy so only the ZIP remains.
					zipOutputStream.PutNextEntry(zipEntryItemTF);
					if (File.Exists(textFilePath))
					{
						var b = File.ReadAllBytes(textFilePath);
						zipOutputStream.Write(b);
					}

					zipOutputStream.CloseEntry();
					if (File.Exists(textFilePath))
					{
						File.Delete(textFilePath);
					}
				}

				// Close the ZIP file
				zipOutputStream.Close();
				outputZipFile.Close();
			}
			catch (Exception ex)
			{
				// Any exception returns its message; streams opened so far are closed, and partly
				// written files stay on disk.
				errorMessage = ex.Message;
				successful = false;
				outputTextFile?.Close();
				outputZipFile?.Close();
				outputPDFFile?.Close();
			}
		}

		/// <summary>
		/// Expects files already made by CreateOutputFiles for the same option; if the file checked
		/// for is missing it returns without sharing, and an unlisted option still starts the
		/// chooser with an empty list and type.
		/// </summary>
		public void ShareFile(string exportTextFilePath, string exportZipFilePath, string exportPDFFilePath, string outputOption)
		{
			var fileMIMEString = "";
			Android.Net.Uri fileUri;
			// Holds content URIs handed to the receiving app.
			var imageFileNamesList = new List<IParcelable>();

			if (outputOption == "CSV")
			{
				// No attachment: Share the output text file
				if (!File.Exists(exportTextFilePath))
				{
					return;
				}
				fileMIMEString = GetMIMEType(exportTextFilePath);
				Java.IO.File fileWithinAppSpace = new Java.IO.File(exportTextFilePath);
				fileWithinAppSpace.SetReadable(true);
				// Receivers get a content URI instead of a raw path; read access comes from
				// GrantReadUriPermission below.
				fileUri = FileProvider.GetUriForFile(_context, _fileProvider, fileWithinAppSpace);
				imageFileNamesList.Add(fileUri);
			}
			else if (outputOption == "CSVZIP")
			{
				// Attachment: Share the output ZIP file
				if (!File.Exists(exportZipFilePath))
				{
					return;
				}
				fileMIMEString = GetMIMEType(exportZipFilePath);
				Java.IO.File fileWithinAppSpace = new Java.IO.File(exportZipFilePath);
				fileWithinAppSpace.SetReadable(true);
				fileUri = FileProvider.GetUriForFile(_context, _fileProvider, fileWithinAppSpace);
				imageFileNamesList.Add(fileUri);
			}
			else if (outputOption == "CSVPDF")
			{
				// Attachment: Share the output text file AND the output PDF file  
				if (!File.Exists(exportPDFFilePath))
				{
					return;
				}
				fileMIMEString = GetMIMEType(exportTextFilePath);
				// One type for both files: the type they share, else any
				fileMIMEString = fileMIMEString == GetMIMEType(exportPDFFilePath) ? fileMIMEString : "*/*";

				// Now add both in reverse order
				Java.IO.File fileWithinAppSpaceTF = new Java.IO.File(exportTextFilePath);
				fileWithinAppSpaceTF.SetReadable(true);
				Java.IO.File fileWithinAppSpacePDF = new Java.IO.File(exportPDFFilePath);
				fileWithinAppSpacePDF.SetReadable(true);

				// Need to put PDF first
				fileUri = FileProvider.GetUriForFile(_context, _fileProvider, fileWithinAppSpacePDF);
				imageFileNamesList.Add(fileUri);

				fileUri = FileProvider.GetUriForFile(_context, _fileProvider, fileWithinAppSpaceTF);
				imageFileNamesList.Add(fileUri);
			}

			Intent sharingIntent = new Intent();
			sharingIntent.SetType(fileMIMEString);

			// Send-multiple is used even for one file, so ExtraStream is always a list.
			sharingIntent.SetAction(Intent.ActionSendMultiple);
			sharingIntent.PutExtra(Intent.ExtraSubject, "Expense Entries");
			sharingIntent.PutParcelableArrayListExtra(Intent.ExtraStream, imageFileNamesList);

			sharingIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
			sharingIntent.AddFlags(ActivityFlags.NoHistory);
			// NewTask is required because the activity is started from the application context.
			sharingIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);

			var sharingIntentChooser = Intent.CreateChooser(sharingIntent, "ExpApp Export");
			// SetFlags replaces any existing flags before NewTask is added back.
			sharingIntentChooser.SetFlags(ActivityFlags.ClearTop);
			sharingIntentChooser.AddFlags(ActivityFlags.NewTask);
			_context.StartActivity(sharingIntentChooser);
		}

	}
}
