/*
 * Declares an otherwise empty container class whose nested TextItem pairs an enabled flag with a
 * text property.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace App
{
    public class ItemBag
    {
        public ItemBag() { }
        public class TextItem
        {
            public bool IsEnabled;
            private string text;

            public TextItem() { }

            public string Text { get { return text; } set { text = value; } }
        }
    }
}
