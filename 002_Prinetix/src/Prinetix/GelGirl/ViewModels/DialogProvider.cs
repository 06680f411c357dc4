using System.Windows;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary> 
    /// Custom dialog results to accommodate Save, Don't Save and Cancel combinations
    /// </summary>
    public enum CustomDialogResult1
    {
        Save,

        DontSave,

        Cancel
    }

    /// <summary>
    /// Custom dialog results to accommodate Save, Don't Save, No To All and Cancel combinations
    /// </summary>
    public enum CustomDialogResult2
    {
        Save,

        DontSave,

        NoToAll,

        Cancel
    }

    /// <summary>
    /// Implementations must assign the out paths on every return, even when the method returns
    /// false, because C# requires out parameters to be set.
    /// </summary>
    public interface IDialogProvider
    {
        bool UserSelectsFileToOpen(out string filePath);

        bool UserSelectsNewFilePath(string oldFilePath, out string newFilePath);

        void ErrorMessage(string msg);

        bool QueryCloseModifiedDocument(ImageViewModel document);

        bool QueryCloseApplicationWhenDocumentsModified();

        /// <summary>
        /// Returns the TaskDialogInterop result type, not CustomDialogResult1 or
        /// CustomDialogResult2.
        /// </summary>
        TaskDialogInterop.TaskDialogResult QuerySaveModifiedDocument(ImageViewModel document);
    }
}
