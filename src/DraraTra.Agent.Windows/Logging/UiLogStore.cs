namespace DraraTra.Agent.Windows.Logging;

/// <summary>
/// The most recent log lines, for the tray window's live view.
/// </summary>
public sealed class UiLogStore
{
    private const int MaxLines = 500;
    private readonly Queue<string> _lines = new();

    public event Action<string>? LineAdded;

    public void Add(string line)
    {
        lock (_lines)
        {
            _lines.Enqueue(line);
            while (_lines.Count > MaxLines)
            {
                _lines.Dequeue();
            }
        }

        LineAdded?.Invoke(line);
    }

    public string GetSnapshot()
    {
        lock (_lines)
        {
            return string.Join(Environment.NewLine, _lines);
        }
    }
}
