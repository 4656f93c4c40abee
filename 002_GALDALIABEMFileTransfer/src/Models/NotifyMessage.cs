/*
 * A text notice for the UI, stamped with the local time and a random ID when created.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class NotifyMessage
{
    public NotifyMessage()
    {
        Date = DateTime.Now;
        Id = Guid.NewGuid();
    }
    public Guid Id { get; set; }
    public DateTime Date { get; set; }
    public string Text { get; set; }
}
