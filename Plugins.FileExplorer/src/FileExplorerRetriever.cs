/*
 * Reports the folder shown in a File Explorer window as a document of type Folder, with the window
 * title serving as both the document name and the group. Titles that are not a full path give no
 * document.
 */
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ProcessCaption)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            // A null ProcessName gives null, which is not true, so the check fails. Otherwise the
            // match ignores case, with or without ".exe".
            return application.ProcessName?.IsAnyOfIgnoringCase("explorer", "explorer.exe") == true;
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // The title shows the folder's full path: a drive path or a network share.
            var folder = application.WindowTitle;
            // The title must start with a drive path such as C:\ or a share such as \\server\.
            // Titles like "Downloads" give null.
            if (folder is null || !Regex.IsMatch(folder, @"^([A-Za-z]:\\|\\\\[^\\]+\\)"))
                return null;

            return new DocumentInfo
            {
                DocumentGroupName = folder,
                DocumentName = folder,
                DocumentType = "Folder"
            };
        }
    }
}
