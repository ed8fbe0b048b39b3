namespace FenviBex.WinUI;

// O que o WinUI gera a partir do App.xaml: a entrada do programa, que inicia o App, e o
// InitializeComponent do App (o App.xaml não declara recursos).
public static class Program
{
    [STAThread]
    private static void Main() => Microsoft.UI.Xaml.Application.Start(_ => new App());
}

public partial class App
{
    private void InitializeComponent() { }
}
