// Replacement for the TaskDialogInterop library (not served): only the type the product names, the result of a
// task dialog (IDialogProvider.QuerySaveModifiedDocument). No member of it is called.
namespace TaskDialogInterop
{
    public class TaskDialogResult
    {
    }
}
