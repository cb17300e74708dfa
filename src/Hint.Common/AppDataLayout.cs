/*
 * Publishes a private folder-name constant as a public static readonly field.
 */
namespace Hint.Common;

public static class AppDataLayout
{
    private const string RootFolderName = "HintDesktop";

    public static readonly string BrandFolderName = RootFolderName;
}
