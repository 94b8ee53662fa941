// Stand-in for the Revit API (Revit can't be had here): failure handling of transactions (warnings a commit raises).
namespace Autodesk.Revit.DB;

public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor { get; private set; }
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
}

public partial class FailureMessageAccessor
{
    readonly FailureSeverity _severity;
    public FailureMessageAccessor(string text, FailureSeverity severity) { Text = text; _severity = severity; }
    public string Text { get; }
    public FailureSeverity GetSeverity() => _severity;
    public string GetDescriptionText() => Text;
}

/// <summary>The failures a commit raises: those the host's part posted on the document while the transaction ran.</summary>
public partial class FailuresAccessor
{
    readonly List<FailureMessageAccessor> _messages;
    internal FailuresAccessor(List<FailureMessageAccessor> messages) { _messages = messages; }
    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
    public void DeleteWarning(FailureMessageAccessor failure) { if (failure.GetSeverity() == FailureSeverity.Warning) _messages.Remove(failure); }
}

public partial class Document
{
    /// <summary>Failures raised by the model while a transaction runs; a commit hands them to its preprocessor.</summary>
    public List<FailureMessageAccessor> PendingFailures { get; } = new();
    /// <summary>Warnings that reached the user (no preprocessor removed them).</summary>
    public List<string> ShownWarnings { get; } = new();
}

public partial class Transaction
{
    FailureHandlingOptions _failureOptions = new();
    public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) { _failureOptions = options; }

    /// <summary>On commit: the preprocessor sees the pending failures; what it leaves is shown.</summary>
    void ProcessFailures(Document document)
    {
        var accessor = new FailuresAccessor(document.PendingFailures.ToList());
        _failureOptions.Preprocessor?.PreprocessFailures(accessor);
        document.ShownWarnings.AddRange(accessor.GetFailureMessages().Select(f => f.Text));
        document.PendingFailures.Clear();
    }
}
