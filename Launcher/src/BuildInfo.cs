/// <summary>
/// Compile-time constants: a config format number, the release version string, and two web
/// locations for product and update data.
/// </summary>
static class BuildInfo {
    public const int ConfigVersion = 1;
    public const string Version = "1.2.2";
    public const string ProductPage = "https://downloads.example/games/FotGFlightControl/hotas/";
    public const string UpdateManifest = "https://downloads.example/games/FotGFlightControl/hotas/update.json";
}
