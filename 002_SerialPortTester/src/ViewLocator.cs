using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SerialPortTester;

public class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Maps a view model type name to a view type name by replacing "ViewModel" with "View",
    /// e.g. SerialPortTester.ViewModels.MainMenuViewModel becomes SerialPortTester.Views.MainMenuView.
    /// </summary>
    public Control Build(object data)
    {
        string name = data.GetType().FullName!.Replace("ViewModel", "View");
        Type type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type);
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data)
    {
        return data is ObservableObject;
    }
}
