/*
 * Shows a small widget window in the bottom-right corner of the work area, with a pulsing outer
 * circle and a microphone circle that reacts to hover, clicks and its context menu. A left click
 * writes "/voice_start" into voice_command.txt under the user's ApplicationData folder. Closing
 * from the menu writes "/voice_exit" and then closes the window. The constructor fixes the file
 * path, Window_Loaded makes sure the file exists, and every write goes through
 * WriteCommandToFileAsync, which overwrites the whole file and retries on IOException. The hover,
 * press and menu handlers each install a fresh ScaleTransform, and minimizing fades the window out
 * while OnStateChanged fades it back in.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VoiceControlWidget
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True from the moment a left click is accepted until its finally block runs, about two
        /// seconds later, so clicks during that wait are ignored.
        /// </summary>
        private bool _isActivating;
        /// <summary>
        /// MinValue makes the difference to DateTime.Now huge, so the very first click always
        /// passes the one-second check.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        /// <summary>
        /// Set once in the constructor and read by Window_Loaded and WriteCommandToFileAsync; the
        /// file itself is only created in Window_Loaded.
        /// </summary>
        private string _commandFilePath;

        public MainWindow()
        {
            InitializeComponent();
            
            // Путь к файлу команд
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TelegramBot"
            );
            
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            
            _commandFilePath = Path.Combine(appDataPath, "voice_command.txt");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Позиционируем окно в правом нижнем углу
            var workingArea = SystemParameters.WorkArea;
            // Uses the fixed Width and Height to leave a 20 px margin; with a work area right edge
            // of 1920 and Width 200, Left becomes 1920 - 200 - 20 = 1700.
            Left = workingArea.Right - Width - 20;
            Top = workingArea.Bottom - Height - 20;
            
            // Создаем файл команд если его нет
            if (!File.Exists(_commandFilePath))
            {
                // Creates an empty file only if none exists, so a command already in the file
                // survives start-up.
                File.WriteAllText(_commandFilePath, string.Empty);
            }
            
            // Запускаем анимацию
            StartPulseAnimation();
        }

        private void StartPulseAnimation()
        {
            // Opacity runs 0.2 to 0.5 in 2 s and back again, so one full pulse takes 4 s and
            // repeats until the window closes.
            var pulseAnimation = new DoubleAnimation
            {
                From = 0.2,
                To = 0.5,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            
            OuterCircle.BeginAnimation(OpacityProperty, pulseAnimation);
        }

        /// <summary>
        /// Because this is async void, the try/catch below must handle every failure from the
        /// write, since nothing above the handler can observe it.
        /// </summary>
        private async void MicrophoneCircle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Проверяем правую кнопку мыши (контекстное меню)
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // Контекстное меню откроется автоматически
                return;
            }
            
            // Проверяем левую кнопку мыши
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Предотвращаем двойное срабатывание
                if ((DateTime.Now - _lastClickTime).TotalSeconds < 1)
                {
                    // Clicks within one second of the last accepted click are dropped without
                    // moving the timestamp; clicks at 0.0, 0.5 and 1.2 s give accepted, dropped,
                    // accepted.
                    return;
                }
                _lastClickTime = DateTime.Now;
                
                // The timestamp has already been updated here, so a click rejected by this busy
                // check still restarts the one-second window.
                if (_isActivating)
                {
                    return;
                }
                
                _isActivating = true;
                
                // Анимация нажатия
                var scaleAnimation = new DoubleAnimation
                {
                    To = 0.9,
                    Duration = TimeSpan.FromSeconds(0.1),
                    AutoReverse = true
                };
                
                // A new transform replaces whatever the hover or menu handler left, so the press
                // always starts from scale 1, dips to 0.9 and reverses back to 1 in 0.2 s.
                MicrophoneCircle.RenderTransform = new ScaleTransform();
                MicrophoneCircle.RenderTransformOrigin = new Point(0.5, 0.5);
                MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                
                // Меняем цвет на красно-оранжевый
                var colorAnimation = new ColorAnimation
                {
                    To = Colors.OrangeRed,
                    Duration = TimeSpan.FromSeconds(0.3)
                };
                
                // Assumes Fill is a RadialGradientBrush with at least one stop; only the first
                // stop's color is animated.
                var gradientBrush = (RadialGradientBrush)MicrophoneCircle.Fill;
                gradientBrush.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, colorAnimation);
                
                // Показываем индикатор ожидания
                StatusIndicator.Fill = new SolidColorBrush(Colors.Orange);
                
                // On success the orange state holds for the write time plus 2 s before the green
                // status appears; on failure the status turns red at once, and both paths restore
                // the first stop to RGB(76, 201, 240).
                try
                {
                    // Отправляем команду в файл для бота
                    await WriteCommandToFileAsync("/voice_start");
                    
                    // Ждем немного для визуального эффекта
                    await Task.Delay(2000);
                    
                    // Возвращаем оригинальный цвет
                    var originalColorAnimation = new ColorAnimation
                    {
                        To = Color.FromRgb(76, 201, 240),
                        Duration = TimeSpan.FromSeconds(0.5)
                    };
                    
                    gradientBrush.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, originalColorAnimation);
                    
                    // Статус "готово"
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
                catch (Exception)
                {
                    // Ошибка
                    StatusIndicator.Fill = new SolidColorBrush(Colors.Red);
                    
                    // Возвращаем оригинальный цвет
                    var originalColorAnimation = new ColorAnimation
                    {
                        To = Color.FromRgb(76, 201, 240),
                        Duration = TimeSpan.FromSeconds(0.5)
                    };
                    
                    gradientBrush.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, originalColorAnimation);
                }
                finally
                {
                    // Runs on success and on failure alike, so a failed write never leaves later
                    // clicks blocked.
                    _isActivating = false;
                }
            }
        }

        private void MicrophoneCircle_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Анимация при открытии меню
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.15,
                Duration = TimeSpan.FromSeconds(0.1)
            };
            
            // Grows the circle to 1.15 as the menu opens; nothing here shrinks it again, and
            // MouseLeave is what returns it to 1.0.
            MicrophoneCircle.RenderTransform = new ScaleTransform();
            MicrophoneCircle.RenderTransformOrigin = new Point(0.5, 0.5);
            MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void MinimizeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Анимация исчезновения перед сворачиванием
            var fadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromSeconds(0.2)
            };
            
            // Minimizing waits for the fade to finish, so the window stays at opacity 0 until
            // OnStateChanged restores it.
            fadeOut.Completed += (s, args) =>
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = true;
            };
            
            this.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Анимация закрытия
            var fadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromSeconds(0.3)
            };
            
            // Any failure to write the exit command is swallowed so that Close still runs after
            // the fade.
            fadeOut.Completed += async (s, args) =>
            {
                try
                {
                    await WriteCommandToFileAsync("/voice_exit");
                }
                catch { }
                
                Close();
            };
            
            this.BeginAnimation(OpacityProperty, fadeOut);
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            
            // Fires when the window returns to Normal, for example from the taskbar after
            // minimizing. The new animation replaces the fade-out that was holding opacity at 0
            // and brings it back to 1.
            if (WindowState == WindowState.Normal)
            {
                // Скрываем из панели задач
                ShowInTaskbar = false;
                
                // Анимация появления после восстановления окна
                var fadeIn = new DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.2)
                };
                
                this.BeginAnimation(OpacityProperty, fadeIn);
            }
        }

        /// <summary>
        /// Makes up to 3 attempts and waits 100 ms after each IOException, including the third.
        /// Three IOExceptions in a row therefore cost about 300 ms and end in the generic exception
        /// below. Any other exception is rethrown at once without retrying.
        /// </summary>
        private async Task WriteCommandToFileAsync(string command)
        {
            // Пытаемся записать команду с повторными попытками
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // WriteAllText replaces the file's contents, so the file only ever holds the
                    // latest command; Task.Run keeps the disk write off the UI thread.
                    await Task.Run(() => File.WriteAllText(_commandFilePath, command));
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(100);
                    continue;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            
            throw new Exception("Не удалось записать команду в файл после 3 попыток");
        }

        // Дополнительные анимации при наведении
        private void MicrophoneCircle_MouseEnter(object sender, MouseEventArgs e)
        {
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.1,
                Duration = TimeSpan.FromSeconds(0.2)
            };
            
            MicrophoneCircle.RenderTransform = new ScaleTransform();
            MicrophoneCircle.RenderTransformOrigin = new Point(0.5, 0.5);
            MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// Animates whatever transform the last hover, press or menu handler installed back to
        /// scale 1.0 over 0.2 s.
        /// </summary>
        private void MicrophoneCircle_MouseLeave(object sender, MouseEventArgs e)
        {
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.2)
            };
            
            if (MicrophoneCircle.RenderTransform != null)
            {
                MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                MicrophoneCircle.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            }
        }

        /// <summary>
        /// Calls base first, then lets a left-button press on the window drag the whole widget.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            
            // Позволяем перетаскивать окно
            DragMove();
        }
    }
}
