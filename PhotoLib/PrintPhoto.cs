/*
 * Prints one photo file to a local print queue found by name, scaling the photo to fit the page's
 * printable area. Print returns false when no queue matches, and true once the visual has been
 * sent.
 */
using System;
using System.Printing;
using System.Windows.Controls;
using System.Windows;

namespace PhotoLib
{
    public static class PrintPhoto
    {
        public static bool Print(string printerQueue, string printerName, string strPhotoPath)
        {
            PrintQueue queue = GetPrinterQueue(printerQueue);
            if (queue == null)
            {
                return false;
            }
            PrintDialog pd = new System.Windows.Controls.PrintDialog();
            pd.PrintQueue = queue;
            // Uses the queue's default ticket, so page size and orientation come from the
            // printer's defaults.
            pd.PrintTicket = queue.DefaultPrintTicket;

            // fit the photo to the printable area of the page
            PageImageableArea area = queue.GetPrintCapabilities(pd.PrintTicket).PageImageableArea;
            // When the printer reports no imageable area, the dialog's printable width and height
            // are used, starting at the page origin.
            Rect printable = (area == null) ? new Rect(0, 0, pd.PrintableAreaWidth, pd.PrintableAreaHeight)
                : new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
            var photo = new Image { Source = ImageHelper.GetClone(strPhotoPath), Stretch = System.Windows.Media.Stretch.Uniform };
            // Measure and Arrange lay the Image out without placing it in a window; Uniform
            // stretch keeps the aspect ratio, so one dimension fills the area and the other may
            // leave space unused.
            photo.Measure(printable.Size);
            photo.Arrange(printable);
            // The second argument of PrintVisual is the job description, so printerName appears as
            // the job's name in the queue.
            pd.PrintVisual(photo, printerName);
            return true;
        }

        static PrintQueue GetPrinterQueue(string printerQueueName)
        {
            // get printers
            LocalPrintServer localPrintServer = new LocalPrintServer();

            var queues = localPrintServer.GetPrintQueues();
            foreach (var queue in queues)
            {
                // Case-insensitive comparison; the first matching queue wins.
                if (String.Compare(queue.Name, printerQueueName, true) == 0)
                {
                    return queue;
                }
            }
            // Null when no local queue has that name.
            return null;
        }
    }
}
