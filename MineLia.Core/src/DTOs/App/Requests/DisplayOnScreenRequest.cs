namespace MineLia.DTOs.App.Requests;

// v3.0d B.26 Display(X100) operation 0x00.
public class DisplayOnScreenRequest
{
    /// <summary>
    /// Two lines are sent in one operation; set both to keep the other line.
    /// </summary>
    public string? UpperText { get; set; }   // null/empty clears the line
    public string? LowerText { get; set; }   // null/empty clears the line
}
