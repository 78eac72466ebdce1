namespace GameMicSoundboard.App;

public partial class App : System.Windows.Application
{
}
