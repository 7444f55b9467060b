namespace CydaRio.Models
{
    /// <summary>
    /// One task of the to-do list gadget, saved with its place in the list.
    /// </summary>
    public class ToDoTask
    {
        public string Text { get; set; } = string.Empty;
        public int SortOrder { get; set; }
    }
}
