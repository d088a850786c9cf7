namespace ZalvaRel;

/// <summary>
/// Process-wide session state; Window must be set before Toast, OpenConv or the pickers run.
/// </summary>
public static class AppState
{
    public static User? User;
    public static Project? Project;
    public static MainWindow? Window;
    public static bool Visible = true;

    public static string? ActiveConv;   // which conversation tab is showing
    public static string? PendingConv;  // set before EnterProject

    public static event Action<string>? ConvRequested;
    public static event Action<int>? MeetingRequested;

    public static void JoinMeeting(int id) => MeetingRequested?.Invoke(id);

    public static void Toast(string msg) => Window!.ShowToast(msg);

    /// Ask shell to open a conversation tab; switches to the right project first if needed.
    public static void OpenConv(string key, int projectId)
    {
        // Set before switching projects, so the project switch can pick up the pending
        // conversation before the tab request fires.
        PendingConv = key;
        // A projectId of zero or less skips the switch; an id not among the user's projects also
        // leaves the current project as is.
        if (User != null && projectId > 0 && Project?.Id != projectId)
        {
            var p = User.Projects.FirstOrDefault(x => x.Id == projectId);
            if (p != null) Window!.EnterProject(p);
        }
        ConvRequested?.Invoke(key);
    }
}
