/*
 * Share generation outcomes, with None as the default zero value.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum ShareGenerationError
    {
        None,
        UnsupportedFileTypesForViewOnly,
        Unknown,
    }
}
