namespace MineLia.DTOs.App.Requests;

// v3.1 B.29 Display(X109) operation 0x01.
public class DisplayLineRequest
{
    /// <summary>
    /// Text shown on the customer display line.
    /// </summary>
    public string? Text { get; set; }   // null/empty clears the line
}
