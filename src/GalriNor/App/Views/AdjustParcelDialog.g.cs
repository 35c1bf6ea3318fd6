#pragma warning disable CS0414 // Il campo è assegnato ma il relativo valore non viene mai usato
#pragma warning disable CS0618 // Il tipo o il membro è obsoleto
#pragma warning disable IL2027 // Member was marked with the 'IL2026' RequiresUnreferencedCodeAttribute
#pragma warning disable IL2050 // Call to method with DynamicDependencyAttribute
#pragma warning disable IL2111 // Member was marked with the 'IL2026' RequiresUnreferencedCodeAttribute

namespace GalriNor.App.Views;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
public partial class AdjustParcelDialog
{
    /// <summary>
    /// Il campo NameGenerator generato da un metodo di inizializzazione dei nomi.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox ReportTextBox;
}

#pragma warning restore CS0414 // Il campo è assegnato ma il relativo valore non viene mai usato
#pragma warning restore CS0618 // Il tipo o il membro è obsoleto
#pragma warning restore IL2027
#pragma warning restore IL2050
#pragma warning restore IL2111
