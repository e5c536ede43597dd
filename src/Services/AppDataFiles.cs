/*
 * Copies legacy data files into a data subfolder and points old workbook paths at those copies.
 * MigrateLegacyFiles copies each file IsDataFile accepts from the application folder and its
 * Templates subfolder, unless data already holds that name. ResolveMigratedWorkbook redirects a
 * template's recorded workbook to the copy when the workbook came from either folder and the copy
 * exists.
 */
namespace PrintApp.Services;

public static class AppDataFiles {
    public static string DirectoryPath =>
        Path.Combine(AppContext.BaseDirectory, "data");

    public static void MigrateLegacyFiles(string appDirectory) {
        string dataDirectory = Path.Combine(appDirectory, "data");
        Directory.CreateDirectory(dataDirectory);

        foreach (string legacyDirectory in new[] {
            appDirectory,
            Path.Combine(appDirectory, "Templates"),
        }) {
            if (!Directory.Exists(legacyDirectory)) continue;

            foreach (string legacyFile in Directory.EnumerateFiles(legacyDirectory)) {
                if (!IsDataFile(legacyFile)) continue;

                string target = Path.Combine(dataDirectory, Path.GetFileName(legacyFile));
                // An existing copy wins, so running this on every start leaves files already in
                // data untouched.
                if (File.Exists(target)) continue;

                try {
                    File.Copy(legacyFile, target, overwrite: false);
                } catch (IOException) {
                    // An open Excel file or a concurrent start must never
                    // prevent the application from starting.
                }
            }
        }
    }

    public static bool IsDataFile(string path) {
        // Only the extension counts, ignoring case, so Book.XLSX qualifies.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".dtz" or ".xls" or ".xlsx";
    }

    public static string? ResolveMigratedWorkbook(string templatePath, string? recordedPath) {
        return ResolveMigratedWorkbook(AppContext.BaseDirectory, templatePath, recordedPath);
    }

    public static string? ResolveMigratedWorkbook(
        string appDirectory, string templatePath, string? recordedPath
    ) {
        if (string.IsNullOrWhiteSpace(recordedPath)) return null;

        string appRoot = Path.GetFullPath(appDirectory);
        // Example: template C:\App\Templates\a.dtz recording book.xlsx resolves to
        // C:\App\Templates\book.xlsx, whose folder matches, giving C:\App\data\book.xlsx if that
        // file exists.
        string resolved = Path.GetFullPath(
            Path.IsPathRooted(recordedPath)
                ? recordedPath
                : Path.Combine(Path.GetDirectoryName(templatePath)!, recordedPath)
        );

        string? source = Path.GetDirectoryName(resolved);
        // The root is compared with its trailing separator trimmed, since a file's directory name
        // has none.
        bool sameRelativeLocation = string.Equals(
            source, Path.TrimEndingDirectorySeparator(appRoot), StringComparison.OrdinalIgnoreCase
        ) || string.Equals(
            source, Path.Combine(appRoot, "Templates"), StringComparison.OrdinalIgnoreCase
        );
        if (!sameRelativeLocation) return null;

        string migrated = Path.Combine(appRoot, "data", Path.GetFileName(resolved));
        return File.Exists(migrated) ? migrated : null;
    }
}
