namespace ZalnoRia.Core.WPF;

/// <summary>A value with the text a list shows for it.</summary>
public class TextValueItem<T>(string text, T value)
{
    public string Text { get; } = text;

    public T Value { get; } = value;

    public override string ToString() => Text;
}
