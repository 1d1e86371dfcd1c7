/*
 * Lets Avalonia pick a view for any ViewModelBase by name: Build swaps ViewModel for View in the
 * runtime type's full name, creates that type through its parameterless constructor, or returns a
 * text block naming the missing type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GallaVan.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace GallaVan;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the full name is replaced, including in the namespace. For example,
        // GallaVan.ViewModels.MainViewModel becomes GallaVan.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // A bare type name resolves only in this assembly or the core library.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
