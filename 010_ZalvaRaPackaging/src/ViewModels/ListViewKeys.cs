/*
 * Holds a single constant, MaxLength, fixed at 64.
 */
namespace ZalvaRa.Packaging.ViewModels;

public static class ListViewKeys
{
    public const int MaxLength = 64;
}
