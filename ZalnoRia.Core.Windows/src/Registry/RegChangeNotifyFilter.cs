/*
 * Single-bit flags, combinable with bitwise OR, e.g. Key | Value = 0b0101.
 */
namespace ZalnoRia.Core.Windows.Registry;

[Flags]
public enum RegChangeNotifyFilter
{
    Key = 0b0001,
    Attribute = 0b0010,
    Value = 0b0100,
    Security = 0b1000
}
