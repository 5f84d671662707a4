using System.Windows;

namespace VoiceControlWidget
{
    public partial class App : Application
    {
    }
}
