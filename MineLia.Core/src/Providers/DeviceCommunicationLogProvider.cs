/*
 * Keeps an in-memory observable log of data sent to and received from devices, capped at the
 * newest 1000 entries. Each of its methods takes the same lock, and the getters return new lists
 * so callers can enumerate them without holding the lock.
 */
using System.Collections.ObjectModel;

namespace MineLia.Providers;

public class DeviceCommunicationLogProvider
{
    private readonly Lock _lockObject = new();
    public DeviceCommunicationLogProvider()
    {
        Logs = [];
    }
    public ObservableCollection<CommunicationLogEntry> Logs { get; }

    public void AddLog(string direction, string data, string deviceName = "")
    {
        lock (_lockObject)
        {
            CommunicationLogEntry entry = new()
            {
                Timestamp = DateTime.Now,
                Direction = direction,
                Data = data,
                DeviceName = deviceName,
            };

            Logs.Add(entry);

            // Trims from the front, so the oldest entries go first; for example, 1001 entries drop
            // exactly one. The ToList copy lets Remove run without changing the sequence being
            // enumerated.
            if (Logs.Count > 1000)
            {
                foreach (CommunicationLogEntry? oldEntry in Logs.Take(Logs.Count - 1000).ToList())
                {
                    Logs.Remove(oldEntry);
                }
            }
        }
    }

    public void AddSentLog(string data, string deviceName = "") => AddLog("SENT", data, deviceName);
    public void AddReceivedLog(string data, string deviceName = "") => AddLog("RECEIVED", data, deviceName);

    public void ClearLogs()
    {
        lock (_lockObject)
        {
            Logs.Clear();
        }
    }

    public List<CommunicationLogEntry> GetLogs()
    {
        lock (_lockObject)
        {
            // Copies inside the lock, so the returned list stays fixed while later adds continue.
            return [.. Logs];
        }
    }

    public List<CommunicationLogEntry> GetLogsByDirection(string direction)
    {
        lock (_lockObject)
        {
            // Direction is matched by exact, case-sensitive equality, so only "SENT" or "RECEIVED"
            // as written by the helpers will match.
            return Logs.Where(log => log.Direction == direction).ToList();
        }
    }

    public List<CommunicationLogEntry> GetLogsByDevice(string deviceName)
    {
        lock (_lockObject)
        {
            return Logs.Where(log => log.DeviceName == deviceName).ToList();
        }
    }
}

public class CommunicationLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Direction { get; set; } = string.Empty; // "SENT" or "RECEIVED"
    public string Data { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
}
