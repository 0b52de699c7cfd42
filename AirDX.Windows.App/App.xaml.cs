using System.Windows;

namespace AirDX.Windows.App;

public partial class App : Application
{
    protected override void OnExit(ExitEventArgs e)
    {
        // Para streams, áudio e conexão antes de o processo sair.
        Radio.Engine.Dispose();
        base.OnExit(e);
    }
}
