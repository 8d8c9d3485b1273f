// Opens a window that plays the file or address given on the command line.
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

AppBuilder.Configure<Application>().UsePlatformDetect().Start((app, args) =>
{
    var view = new VideoView();
    view.Player.SetSource(new UriSource(new Uri(args[0], UriKind.RelativeOrAbsolute)));
    // With no theme loaded, the window's template is the view alone.
    var window = new Window { Title = args[0], Width = 640, Height = 360, Template = new FuncControlTemplate<Window>((_, _) => view) };
    window.Opened += (_, _) => view.Play();
    app.Run(window);
}, args);
