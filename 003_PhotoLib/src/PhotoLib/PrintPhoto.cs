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
            PrintDialog pd = new System.Windows.Controls.PrintDialog();

            return true;
        }

        /// <summary>
        /// Matches queue names on the local print server ignoring case. Returns the first match, or
        /// null if none matches.
        /// </summary>
        static PrintQueue GetPrinterQueue(string printerQueueName)
        {
            // get printers
            LocalPrintServer localPrintServer = new LocalPrintServer();

            var queues = localPrintServer.GetPrintQueues();
            foreach (var queue in queues)
            {
                if (String.Compare(queue.Name, printerQueueName, true) == 0)
                {
                    return queue;
                }
            }
            return null;
        }
    }
}
