namespace Norrelio.ViewModels;

/// <summary>
/// A source editor as the host shows it: it closes the editor when Saved or Cancelled is raised.
/// </summary>
public interface ISourceEditorViewModel
{
    string SourceType { get; }
    event Action? Saved;
    event Action? Cancelled;
}
