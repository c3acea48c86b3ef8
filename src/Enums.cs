/*
 * Declares two enumerations: item categories and a three-way switch setting.
 */
namespace App
{
    public enum Category
    {
        None,

        Folder,

        Link,

        Document,

        Other
    }

    public enum SwitchState
    {
        Off,

        On,

        Auto
    }
}
