// Namespace imported by using directives in the form, ROI and licence files; it declares no types.
namespace Lumetra_workspace.Diagnostics
{
}
