/*
 * Holds the open project's settings as a scene singleton; defaults starts fresh and can be
 * replaced whole.
 */
using JalveVio.Core;

/// <summary>
/// The open project's defaults.
/// </summary>
public class ProjectDefaults : SceneSingleton<ProjectDefaults>
{
	public bool BoltProject { get; set; }
	public ProjectDefaultsData defaults { get; set; } = new ProjectDefaultsData();
}

public class ProjectDefaultsData
{
	public bool liveOnLaunch = true;
	public int apiPort = 59224;
}
