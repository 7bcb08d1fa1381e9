/*
 * Writes one image onto a single-page PDF whose width is given in points and whose height keeps
 * the image's aspect ratio, optionally deleting the image afterwards. Both methods follow the same
 * steps, and SaveLogAsPdf also sets the document title. Callers reach them through the singleton
 * Instance.
 */
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace FileOrchestrator {
    public sealed class PdfHelper {
        // Static object initialzes on first access.
        public static PdfHelper Instance { get; } = new PdfHelper();

        private PdfHelper() {
        }

        internal void SaveImageAsPdf(string imageFileName, string pdfFileName, int width = 600, bool deleteImage = false) {
            using (var document = new PdfDocument()) {
                PdfPage pdfPage = document.AddPage();
                using (var image = XImage.FromFile(imageFileName)) {
                    // Example: width 1024 with a 2000×1500 pixel image gives 1024 / 2000 × 1500 =
                    // 768; the cast truncates any fraction.
                    int height = (int)(width / (double)image.PixelWidth * image.PixelHeight);
                    pdfPage.Width = width;
                    pdfPage.Height = height;

                    using (var graph = XGraphics.FromPdfPage(pdfPage)) {
                        graph.DrawImage(image, 0, 0, width, height);
                    }
                }
                document.Save(pdfFileName);
            }

            // The image is deleted only after both the image and the document have been disposed,
            // so it is no longer held open.
            if (deleteImage) {
                File.Delete(imageFileName);
            }
        }

        /// <summary>
        /// Follows the same steps as SaveImageAsPdf but also titles the document "Appointment Log".
        /// </summary>
        internal void SaveLogAsPdf(string imageFileName, string pdfFileName, int width = 600, bool deleteImage = false) {
            using (var document = new PdfDocument()) {
                document.Info.Title = "Appointment Log";
                PdfPage pdfPage = document.AddPage();
                using (var image = XImage.FromFile(imageFileName)) {
                    int height = (int)(width / (double)image.PixelWidth * image.PixelHeight);
                    pdfPage.Width = width;
                    pdfPage.Height = height;

                    using (var graph = XGraphics.FromPdfPage(pdfPage)) {
                        graph.DrawImage(image, 0, 0, width, height);
                    }
                }
                document.Save(pdfFileName);
            }

            if (deleteImage) {
                File.Delete(imageFileName);
            }
        }
    }
}
