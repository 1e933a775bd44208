/*
 * One detail row of a check: a description, an int result and display text, filled by running
 * CheckItemDelegate, a parameterless callback that returns an int.
 */
namespace ObveRio.Model.ItemsCheckImpl
{
    public  class CheckSubItems
    {
        public string ItemDescription { get; set; }
        public int ItemResult { get; set; }
        public string ResultDisplay { get; set; }
        public delegate int CheckDelegate();
        public  CheckDelegate CheckItemDelegate { get; set; }

        public CheckSubItems()
        {
        }
    }
}
