// Stand-in for SQLiteNetExtensions' TextBlobAttribute: marks a property stored as JSON text in another property.
// It derives from sqlite-net's IgnoreAttribute, so sqlite-net makes no column of it; HostDataStore fills it.
namespace SQLiteNetExtensions.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class TextBlobAttribute(string textProperty) : SQLite.IgnoreAttribute
{
    public string TextProperty { get; } = textProperty;
}
