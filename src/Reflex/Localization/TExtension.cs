/*
 * Binds the target to Loc.Source's indexer with the given key, so the text updates whenever
 * LocSource raises its indexer change.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace Reflex.Localization;

[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }

    public TExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding($"[{Key}]") { Source = Loc.Source, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
    }
}
