namespace Toolbox
{
    /// <summary>
    /// The groups a Cleaner scan reports, in scan order. The last two are listed for review only.
    /// </summary>
    internal enum CleanerCategory
    {
        TempCache,
        DuplicateFiles,
        LargeFiles,
        Downloads,
        SystemFeaturePackages,
        TopApps
    }
}
