/*
 * Recognises Inventor processes by name and, for them, reads the active document's full file name
 * over COM from the running Inventor application object. The full path becomes the document name,
 * its file-name part becomes the group name, and the document type is fixed. Each call fetches a
 * fresh COM reference and releases it before returning. Exceptions from the COM calls are not
 * caught here and pass to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.AutoDeskInventor
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ProcessCaption)]
    public class InventorRetriever : DocumentRetreiverBase
    {
        private const uint RpcServerCallRetryLater = 0x8001010A;

        private readonly Dictionary<string, DocumentInfo> _cachedDocumentInfo = new Dictionary<string, DocumentInfo>();

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // The comparison ignores case under the current culture, so "INVENTOR" also matches.
            return string.Equals(application.ProcessName, "Inventor", StringComparison.CurrentCultureIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) => GetDocument();

        private DocumentInfo GetDocument()
        {
            DocumentInfo documentInfo = null;
            dynamic activeInventor = null;
            try
            {
                activeInventor = MarshalEx.GetActiveObject("Inventor.Application");
                var activeDocument = ReflectionDynamicWrapperExtension.DynamicInvoke(activeInventor).ActiveDocument;
                var activeDocumentName = ReflectionDynamicWrapperExtension.DynamicInvoke(activeDocument).FullFileName;
                // A null or empty name yields no document info, and the finally block still
                // releases the COM object.
                if (string.IsNullOrEmpty(activeDocumentName))
                {
                    return null;
                }

                documentInfo = new DocumentInfo();
                // For example, C:\Parts\bracket.ipt gives the group bracket.ipt and keeps the full
                // path as the document name.
                documentInfo.DocumentGroupName = Path.GetFileName(activeDocumentName);
                documentInfo.DocumentName = activeDocumentName;
                documentInfo.DocumentType = "InventorDocument";

            }
            finally
            {
                // This block also runs on the early return and on exceptions, so the application
                // reference is released on every path once it has been acquired.
                if (activeInventor != null)
                {
                    Marshal.ReleaseComObject(activeInventor);
                }
            }
            return documentInfo;
        }
    }
}
