/*
 * Progress of a load, from not started through loading to success or failure.
 */
namespace DalbeTra.Ui.ViewModels
{
    public enum LoadingStatus
    {
        NotStarted,
        IsLoading,
        Succeeded,
        Failed
    }
}
