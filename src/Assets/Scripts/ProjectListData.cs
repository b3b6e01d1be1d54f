/// <summary>
/// VersionState is a project's download state, and ProjectListData is one row of a device's project
/// list. In DeviceTests, only UpToDate rows count as ready projects, and a projectSrc listed twice
/// is reported once.
/// </summary>
public enum VersionState
{
    Unknown,
    Downloading,
    OnlyStreaming,
    UpToDate
}

public class ProjectListData
{
    public string projectSrc;
    public SaveSystem.ProjectData projectData;
    public int version;
    public VersionState versionState;
    public float progress;
    public string quality;

    public ProjectListData(string projectSrc, SaveSystem.ProjectData projectData, int version, VersionState versionState, float progress, string quality)
    {
        this.projectSrc = projectSrc;
        this.projectData = projectData;
        this.version = version;
        this.versionState = versionState;
        this.progress = progress;
        this.quality = quality;
    }
}
