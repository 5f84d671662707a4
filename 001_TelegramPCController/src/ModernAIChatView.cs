/*
 * Builds a WinForms chat panel where typed or dictated text is first tried as a local command and
 * otherwise sent, along with recent history, to an AI service whose reply is shown and can be
 * spoken aloud. SendMessageAsync drives the main path. It locks the inputs, calls
 * TelegramBotService.TryExecuteLocalCommandAsync, falls back to AskAIAsync with a prompt from
 * BuildConversationPrompt, and may run a command that a reply names in the form [[COMMAND:name]].
 * Speech is synthesized to a WAV file by PiperTtsService, played through NAudio on a worker
 * thread, and the file is then deleted. The requestInProgress, isDictating and isSpeaking flags
 * stop sending, dictation and manual playback from being re-entered, and the conversation list
 * holds the turns fed back into every prompt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelegramPCController.Models;
using TelegramPCController.Services;
using NAudio.Wave;

namespace TelegramPCController
{
    /// <summary>
    /// The whole control tree is built in code by the constructor. Fields such as statusLabel and
    /// chatHistory stay null until InitializeUI has run.
    /// </summary>
    public sealed class ModernAIChatView : UserControl
    {
        private RichTextBox chatHistory;
        private TextBox messageTextBox;
        private Button sendButton;
        private Button clearButton;
        private Label statusLabel;
        /// <summary>
        /// Set from the start of SendMessageAsync until its finally block. While it is set, a
        /// second send, the mic click and the clear click all return at once.
        /// </summary>
        private bool requestInProgress;

        // VOSK
        private Button micButton;
        /// <summary>
        /// Stays true for the whole of MicButton_Click, so clicking again while listening does
        /// nothing.
        /// </summary>
        private bool isDictating;

        // TTS
        private PiperTtsService ttsService;
        private CheckBox autoSpeakCheckBox;
        private Button speakLastButton;
        /// <summary>
        /// Set only by the manual speak button. AutoSpeakAsync reads it to skip auto playback while
        /// a manual playback is running.
        /// </summary>
        private bool isSpeaking;

        /// <summary>
        /// Holds alternating user and AI turns. TrimConversation caps the list at 16, and
        /// BuildConversationPrompt sends only the last 10. Local command results are never added.
        /// </summary>
        private readonly List<ChatTurn> conversation = new List<ChatTurn>();
        /// <summary>
        /// The last plain AI answer. An empty string means there is nothing to speak, and it
        /// decides whether the speak button is re-enabled after a request.
        /// </summary>
        private string lastAiResponse = "";

        /// <summary>
        /// InitializeUI must come first. SetStatus and AppendMessage quietly do nothing while
        /// statusLabel or chatHistory is null, so a different order would lose the first status and
        /// greeting text without any error.
        /// </summary>
        public ModernAIChatView()
        {
            InitializeUI();
            // The async void method runs synchronously up to its first await and then returns.
            // RefreshStatus on the next line can therefore replace the loading text before the TTS
            // result sets the status again.
            InitTtsService();
            RefreshStatus();
            AppendSystemMessage("Локальный чат готов. Используйте 🎤 для диктовки и 🔊 для озвучки ответа ИИ.");
        }

        /// <summary>
        /// Created on the UI thread, so the code after the await resumes there and may touch
        /// statusLabel directly.
        /// </summary>
        private async void InitTtsService()
        {
            ttsService = new PiperTtsService();
            SetStatus("Загрузка нейросети TTS...", ThemeManager.WarningColor);
            
            bool success = await ttsService.InitializeAsync(null);
            
            if (success)
            {
                SetStatus("TTS: Готов (Irina)", ThemeManager.SuccessColor);
            }
            else
            {
                SetStatus("TTS: Ошибка! Проверь Prog/TtsHelper.exe", ThemeManager.DangerColor);
                // On failure the status stays red and the speak button later reports that TTS is
                // not ready. The modal box lists the helper executable, its DLLs and the ONNX
                // model that are expected.
                MessageBox.Show("Не удалось запустить модуль озвучки.\n\nУбедитесь, что:\n1. В папке 'Prog' есть файл 'TtsHelper.exe'.\n2. Рядом с ним лежат все его DLL.\n3. В папке 'Models/onnx' есть модель ru_RU-irina-medium.onnx.", "Ошибка TTS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses a single column with three rows: a 58 px header, the history card taking all
        /// remaining height, and a 132 px composer. SuspendLayout and ResumeLayout batch the layout
        /// work for all the controls added in between.
        /// </summary>
        private void InitializeUI()
        {
            SuspendLayout();

            Dock = DockStyle.Fill;
            BackColor = ThemeManager.Background;
            Padding = new Padding(14);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F)); 

            root.Controls.Add(CreateHeader(), 0, 0);
            root.Controls.Add(CreateHistoryCard(), 0, 1);
            root.Controls.Add(CreateComposerCard(), 0, 2);

            Controls.Add(root);
            ResumeLayout(true);
        }

        /// <summary>
        /// Title and status share the row 68/32. AutoEllipsis cuts a long status, such as a
        /// provider name plus TTS state, instead of wrapping it.
        /// </summary>
        private Control CreateHeader()
        {
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(2, 0, 2, 8),
                BackColor = ThemeManager.Background
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));

            var titleLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Чат с ИИ",
                Font = new Font("Segoe UI Semibold", 20F),
                ForeColor = ThemeManager.LightText,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Assigned to the field here because SetStatus writes to it. The "..." text stays
            // until the first status is set.
            statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "...",
                Font = new Font("Segoe UI Semibold", 9F),
                ForeColor = ThemeManager.GrayText,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true
            };

            header.Controls.Add(titleLabel, 0, 0);
            header.Controls.Add(statusLabel, 1, 0);

            return header;
        }

        /// <summary>
        /// The RichTextBox is read-only, and AppendMessage, together with Clear in
        /// ClearButton_Click, is the only thing that writes to it.
        /// </summary>
        private Control CreateHistoryCard()
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(14),
                BackColor = ThemeManager.CardBackground
            };
            ThemeManager.ApplyCardStyle(card, 14);

            // ReadOnly blocks editing, while ShortcutsEnabled keeps copy shortcuts working on
            // selected history.
            chatHistory = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = ThemeManager.CardBackground,
                ForeColor = ThemeManager.TextColor,
                Font = new Font("Segoe UI", 10F),
                DetectUrls = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                ShortcutsEnabled = true
            };

            card.Controls.Add(chatHistory);
            return card;
        }

        /// <summary>
        /// Uses four columns: the text box fills the free width, then two 44 px icon buttons, then
        /// a 164 px button panel. There are two rows: the input row and a 30 px hint row.
        /// </summary>
        private Control CreateComposerCard()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(14),
                BackColor = ThemeManager.CardBackground
            };
            ThemeManager.ApplyCardStyle(panel, 14);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.CardBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F)); 
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F)); 
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));

            messageTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = ThemeManager.InputBackground,
                ForeColor = ThemeManager.LightText,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 0, 4, 0)
            };
            messageTextBox.KeyDown += MessageTextBox_KeyDown;

            // Has no text. MicButton_Paint draws the icon and reads Tag ("idle" or "recording") to
            // pick its colour.
            micButton = new Button
            {
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 4, 0),
                Tag = "idle"
            };
            micButton.FlatAppearance.BorderSize = 0;
            micButton.Click += MicButton_Click;
            micButton.Paint += MicButton_Paint;
            var toolTip = new ToolTip();
            toolTip.SetToolTip(micButton, "Диктовать текст (VOSK)");

            // Starts disabled and is enabled only once an AI answer has been stored in
            // lastAiResponse.
            speakLastButton = new Button
            {
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = ThemeManager.GrayText,
                Text = "🔊", 
                Font = new Font("Segoe UI Emoji", 14F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 4, 0),
                Enabled = false
            };
            speakLastButton.FlatAppearance.BorderSize = 0;
            speakLastButton.Click += SpeakLastButton_Click;
            var tt2 = new ToolTip();
            tt2.SetToolTip(speakLastButton, "Озвучить ответ (Neural Iрina)");

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = ThemeManager.CardBackground,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };

            // Fixed at 160x68, so send and clear each get a 34 px half. The FlowLayoutPanel stacks
            // this block above the auto-speak checkbox.
            var buttonsRow = new TableLayoutPanel
            {
                Width = 160,
                Height = 68, 
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            buttonsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            buttonsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            buttonsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            sendButton = new Button
            {
                Dock = DockStyle.Fill,
                Text = "Отправить",
                Font = new Font("Segoe UI Semibold", 9F),
                Margin = new Padding(0, 0, 0, 2)
            };
            ThemeManager.ApplyButtonStyle(sendButton, true);
            // Both this click and Ctrl+Enter lead into SendMessageAsync, whose requestInProgress
            // check drops any second call.
            sendButton.Click += async (s, e) => await SendMessageAsync();

            clearButton = new Button
            {
                Dock = DockStyle.Fill,
                Text = "Очистить",
                Font = new Font("Segoe UI", 8F),
                Margin = new Padding(0, 2, 0, 0)
            };
            ThemeManager.ApplyButtonStyle(clearButton, false);
            clearButton.Click += ClearButton_Click;

            buttonsRow.Controls.Add(sendButton, 0, 0);
            buttonsRow.Controls.Add(clearButton, 0, 1);
            buttonPanel.Controls.Add(buttonsRow);

            // Checked by default. SendMessageAsync awaits the auto playback, so the inputs stay
            // locked until the answer has been spoken.
            autoSpeakCheckBox = new CheckBox
            {
                Text = "Авто-озвучка",
                Font = new Font("Segoe UI", 8F),
                ForeColor = ThemeManager.GrayText,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0),
                Checked = true
            };
            buttonPanel.Controls.Add(autoSpeakCheckBox);

            var hint = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Ctrl+Enter | 🎤 VOSK | 🔊 Neural",
                Font = new Font("Segoe UI", 8F),
                ForeColor = ThemeManager.MutedText,
                TextAlign = ContentAlignment.MiddleLeft
            };

            layout.Controls.Add(messageTextBox, 0, 0);
            layout.SetRowSpan(messageTextBox, 1);
            layout.Controls.Add(micButton, 1, 0);
            layout.SetRowSpan(micButton, 1);
            layout.Controls.Add(speakLastButton, 2, 0);
            layout.SetRowSpan(speakLastButton, 1);
            layout.Controls.Add(buttonPanel, 3, 0);
            // The button panel spans both rows, so the hint in row 1 sits only under the text box
            // column.
            layout.SetRowSpan(buttonPanel, 2);
            layout.Controls.Add(hint, 0, 1);

            panel.Controls.Add(layout);
            return panel;
        }

        /// <summary>
        /// Synthesizes lastAiResponse to a temporary WAV, plays it on a worker thread and deletes
        /// it. The finally block restores the button and status whatever the outcome.
        /// </summary>
        private async void SpeakLastButton_Click(object sender, EventArgs e)
        {
            // A click during an ongoing manual playback is ignored. The button is also disabled
            // below as a second guard.
            if (isSpeaking) return;
            if (string.IsNullOrWhiteSpace(lastAiResponse) || ttsService == null || !ttsService.IsReady)
            {
                MessageBox.Show("Нет текста или TTS не готов.", "Инфо");
                return;
            }

            isSpeaking = true;
            speakLastButton.Enabled = false;
            speakLastButton.Text = "⏳"; // Loading indicator
            SetStatus("Генерация нейронного голоса...", ThemeManager.WarningColor);

            try
            {
                // Генерируем WAV-файл
                string wavFilePath = await ttsService.SynthesizeToFileAsync(lastAiResponse);
                
                // An empty path or a missing file counts as a synthesis failure, and no playback
                // is attempted.
                if (!string.IsNullOrEmpty(wavFilePath) && File.Exists(wavFilePath))
                {
                    SetStatus("Воспроизведение...", ThemeManager.SuccessColor);
                    
                    // Воспроизводим
                    await Task.Run(() => PlayWavFileAndWait(wavFilePath));
                    
                    // Убираем за собой
                    try { File.Delete(wavFilePath); } catch {}
                }
                else
                {
                    MessageBox.Show("Ошибка генерации аудио. См. лог программы.", "Ошибка TTS");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Playback error", ex);
                MessageBox.Show("Ошибка воспроизведения: " + ex.Message);
            }
            finally
            {
                // RefreshStatus replaces the generation and playback text with the provider and
                // TTS summary.
                isSpeaking = false;
                speakLastButton.Enabled = true;
                speakLastButton.Text = "🔊";
                RefreshStatus();
            }
        }

        /// <summary>
        /// Each disabled condition simply returns, and errors are only logged, so a failed
        /// auto-speak never interrupts the chat with a message box.
        /// </summary>
        private async Task AutoSpeakAsync(string text)
        {
            if (!autoSpeakCheckBox.Checked) return;
            if (ttsService == null || !ttsService.IsReady) return;
            if (isSpeaking) return;

            try
            {
                string wavFilePath = await ttsService.SynthesizeToFileAsync(text);
                if (!string.IsNullOrEmpty(wavFilePath) && File.Exists(wavFilePath))
                {
                    // PlayWavFileAndWait blocks with Sleep, so it runs on the thread pool while
                    // the UI thread only awaits it. The file is deleted only after playback ends,
                    // and a failed delete is ignored.
                    await Task.Run(() => PlayWavFileAndWait(wavFilePath));
                    try { File.Delete(wavFilePath); } catch {}
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Auto-speak error", ex);
            }
        }

        /// <summary>
        /// Blocking call that must not run on the UI thread. Example: for a 5 s clip the loop may
        /// wait up to 35000 ms, which is at most 350 sleeps of 100 ms, and it exits earlier once
        /// the state leaves Playing.
        /// </summary>
        private void PlayWavFileAndWait(string filePath)
        {
            try
            {
                using (var reader = new WaveFileReader(filePath))
                using (var outputDevice = new WaveOutEvent())
                {
                    // Init binds the reader to the device and must come before Play.
                    outputDevice.Init(reader);
                    outputDevice.Play();

                    // Ждем окончания
                    int waitMs = 0;
                    // Polls every 100 ms and gives up 30 s after the sound's own length. Leaving
                    // the using block then disposes the reader and the output device.
                    while (outputDevice.PlaybackState == PlaybackState.Playing && waitMs < reader.TotalTime.TotalMilliseconds + 30000)
                    {
                        System.Threading.Thread.Sleep(100);
                        waitMs += 100;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message text is logged here, and the exception argument is null.
                Logger.LogError("NAudio error: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Loads the recognizer from the configured model folder, listens for a bounded time and
        /// inserts any recognized text at the caret. It is refused while a send is in progress.
        /// </summary>
        private async void MicButton_Click(object sender, EventArgs e)
        {
            if (isDictating || requestInProgress) return;

            try
            {
                isDictating = true;
                UpdateMicVisual(true);
                var config = ConfigManager.GetConfig();

                if (string.IsNullOrWhiteSpace(config.VoskModelPath) || !Directory.Exists(config.VoskModelPath))
                {
                     MessageBox.Show("Нет модели VOSK.", "Ошибка");
                     // Returning inside the try still runs the finally block, which clears
                     // isDictating and resets the icon.
                     return; 
                }

                // A new recognizer is created and the model loaded on every click, and the using
                // block disposes it afterwards. A failed load becomes an exception that the catch
                // below shows.
                using (var dictationService = new VoiceRecognitionService())
                {
                    SetStatus("Загрузка VOSK...", ThemeManager.WarningColor);
                    if (!await dictationService.InitializeAsync(config.VoskModelPath)) throw new Exception("Не удалось загрузить VOSK.");
                    SetStatus("Слушаю...", ThemeManager.SuccessColor);

                    // A zero or negative setting falls back to 10 seconds. For example, 0 gives 10
                    // and 25 gives 25.
                    int duration = config.VoiceTimeoutSeconds > 0 ? config.VoiceTimeoutSeconds : 10;
                    string text = await dictationService.StartListeningAsync(duration);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        InsertTextIntoInput(text);
                        SetStatus("Текст добавлен", ThemeManager.SuccessColor);
                    }
                    else { SetStatus("Тишина", ThemeManager.WarningColor); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Dictation error", ex);
                MessageBox.Show(ex.Message);
                SetStatus("Ошибка", ThemeManager.DangerColor);
            }
            finally
            {
                isDictating = false;
                UpdateMicVisual(false);
                RefreshStatus();
            }
        }
        
        /// <summary>
        /// Changing Tag alone does not redraw, so Invalidate forces MicButton_Paint to pick the new
        /// colour.
        /// </summary>
        private void UpdateMicVisual(bool recording)
        {
            if (micButton == null || micButton.IsDisposed) return;
            micButton.Tag = recording ? "recording" : "idle";
            micButton.Invalidate();
        }
        /// <summary>
        /// Inserts at the caret, adding one leading space when the caret is past the start and the
        /// whole text does not end in a space or newline. Example: "open" with the caret at 4 and
        /// "browser" recognized gives "open browser" with the caret at 12.
        /// </summary>
        private void InsertTextIntoInput(string text)
        {
            if (messageTextBox == null || messageTextBox.IsDisposed) return;
            int pos = messageTextBox.SelectionStart;
            string current = messageTextBox.Text;
            string textToInsert = (pos > 0 && !current.EndsWith(" ") && !current.EndsWith("\n")) ? " " + text : text;
            messageTextBox.Text = current.Insert(pos, textToInsert);
            messageTextBox.SelectionStart = pos + textToInsert.Length;
            messageTextBox.Focus();
        }

        /// <summary>
        /// Colour precedence is recording (danger colour), then cursor over the button (primary
        /// colour), then grey. The icon scales with the button's smaller side.
        /// </summary>
        private void MicButton_Paint(object sender, PaintEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Color micColor = ThemeManager.GrayText;
            if ((string)btn.Tag == "recording") micColor = ThemeManager.DangerColor;
            else if (btn.ClientRectangle.Contains(btn.PointToClient(Cursor.Position))) micColor = ThemeManager.PrimaryColor;
            int w = btn.Width, h = btn.Height;
            float cx = w / 2f, cy = h / 2f;
            // Example: a 40x40 button gives size 16, a capsule 9.6 wide by 19.2 tall, and a cradle
            // arc of radius 11.2.
            float size = Math.Min(w, h) * 0.4f;
            using (Pen micPen = new Pen(micColor, 2))
            {
                float micW = size * 0.6f, micH = size * 1.2f;
                var micRect = new RectangleF(cx - micW / 2, cy - micH / 2 - size * 0.1f, micW, micH);
                using (System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath())
                {
                     // The radius is half the capsule width, so the two top arcs join into a
                     // semicircle and the bottom two do the same, giving a pill shape.
                     float r = micW / 2f;
                     p.AddArc(micRect.X, micRect.Y, r*2, r*2, 180, 90); p.AddArc(micRect.Right - r*2, micRect.Y, r*2, r*2, 270, 90);
                     p.AddLine(micRect.Right, micRect.Bottom - r, micRect.Right, micRect.Top + r);
                     p.AddArc(micRect.Right - r*2, micRect.Bottom - r*2, r*2, r*2, 0, 90); p.AddArc(micRect.X, micRect.Bottom - r*2, r*2, r*2, 90, 90);
                     p.CloseFigure(); g.DrawPath(micPen, p);
                }
                float arcR = size * 0.7f;
                var arcRect = new RectangleF(cx - arcR, cy - size * 0.2f - arcR, arcR * 2, arcR * 2);
                // GDI+ measures angles clockwise from the x-axis, so 0 to 180 draws the lower half
                // circle, forming the cradle under the capsule. The stand and base lines are then
                // drawn down from its bottom point.
                g.DrawArc(micPen, arcRect, 0, 180);
                g.DrawLine(micPen, cx, cy - size * 0.2f + arcR, cx, cy + size * 0.8f);
                float baseW = size * 0.5f;
                g.DrawLine(micPen, cx - baseW / 2, cy + size * 0.8f, cx + baseW / 2, cy + size * 0.8f);
            }
        }
        
        /// <summary>
        /// Plain Enter still adds a newline because AcceptsReturn is set. Ctrl+Enter suppresses
        /// that keypress and starts a send without awaiting it.
        /// </summary>
        private void MessageTextBox_KeyDown(object sender, KeyEventArgs e)
        {
             if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = SendMessageAsync(); }
        }

        private async Task SendMessageAsync()
        {
            if (requestInProgress) return;
            // Whitespace-only input is ignored and left in the box. Otherwise the trimmed text is
            // what gets sent and shown.
            string message = messageTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(message)) return;

            requestInProgress = true;
            // All inputs are disabled together, and the finally block re-enables them after every
            // outcome, including the early returns.
            sendButton.Enabled = false; clearButton.Enabled = false; messageTextBox.Enabled = false; micButton.Enabled = false;
            speakLastButton.Enabled = false;

            // The box is cleared before the request, and its text is not put back if the request
            // fails.
            messageTextBox.Text = string.Empty;
            AppendMessage("Вы", message, ThemeManager.PrimaryLight);
            SetStatus("Обработка...", ThemeManager.WarningColor);

            try
            {
                // Text that matches a local command never reaches the AI and is not added to the
                // conversation.
                var localResult = await TelegramBotService.TryExecuteLocalCommandAsync(message);
                if (localResult.Matched)
                {
                    AppendMessage("Команда", localResult.Message, localResult.Success ? ThemeManager.SuccessColor : ThemeManager.DangerColor);
                    SetStatus(localResult.Success ? "OK" : "Err", localResult.Success ? ThemeManager.SuccessColor : ThemeManager.DangerColor);
                    return;
                }

                // The user turn is added before the prompt is built, so the prompt always ends
                // with this message.
                conversation.Add(new ChatTurn { Role = "Пользователь", Text = message });
                SetStatus("ИИ думает...", ThemeManager.WarningColor);

                string answer = await TelegramBotService.AskAIAsync(BuildConversationPrompt());
                // Only a reply made up entirely of a directive counts. If the named command is not
                // matched, the raw directive text falls through and is shown and stored as an
                // ordinary AI answer.
                if (TryExtractCommandDirective(answer, out string commandName))
                {
                    var directive = await TelegramBotService.TryExecuteLocalCommandAsync(commandName);
                    if (directive.Matched)
                    {
                         AppendMessage("Команда", directive.Message, directive.Success ? ThemeManager.SuccessColor : ThemeManager.DangerColor);
                         SetStatus(directive.Success ? "OK" : "Err", directive.Success ? ThemeManager.SuccessColor : ThemeManager.DangerColor);
                         // The user turn stays in the conversation, but no AI turn is added for a
                         // reply that ran a command.
                         return;
                    }
                }

                AppendMessage("ИИ", answer, ThemeManager.SuccessColor);
                conversation.Add(new ChatTurn { Role = "ИИ", Text = answer });
                TrimConversation();

                lastAiResponse = answer;
                speakLastButton.Enabled = true;
                speakLastButton.ForeColor = ThemeManager.PrimaryColor;

                // Awaited inside the try, so the inputs stay disabled until auto playback has
                // finished.
                await AutoSpeakAsync(answer);

                RefreshStatus();
            }
            catch (Exception ex) { AppendMessage("Ошибка", ex.Message, ThemeManager.DangerColor); SetStatus("Ошибка", ThemeManager.DangerColor); }
            finally 
            { 
                requestInProgress = false; 
                sendButton.Enabled = true; clearButton.Enabled = true; messageTextBox.Enabled = true; micButton.Enabled = true;
                // Re-enabled whenever an earlier answer exists, even if this request ended in a
                // local command or an error.
                if (!string.IsNullOrEmpty(lastAiResponse)) speakLastButton.Enabled = true;
                
                messageTextBox.Focus(); 
            }
        }
        
        /// <summary>
        /// The prompt holds two instruction lines, one line per enabled, named command ("- name:
        /// description"), a blank line, the last turns as "Role: Text", and finally the AI role
        /// label. That trailing label leaves the model to continue the AI turn.
        /// </summary>
        private string BuildConversationPrompt()
        {
            var prompt = new StringBuilder();
            prompt.AppendLine("Продолжай диалог.");
            prompt.AppendLine("Если нужно выполнить команду, ответь [[COMMAND:name]].");
            foreach (var cmd in CommandManager.GetCommands()) { if (cmd != null && cmd.IsEnabled && !string.IsNullOrWhiteSpace(cmd.Name)) { prompt.Append("- "); prompt.Append(cmd.Name.Trim()); if (!string.IsNullOrWhiteSpace(cmd.Description)) { prompt.Append(": "); prompt.Append(cmd.Description.Trim()); } prompt.AppendLine(); } }
            prompt.AppendLine();
            // Starts at most 10 turns from the end. Example: with 16 turns i starts at 6, and with
            // 4 turns it starts at 0.
            for (int i = Math.Max(0, conversation.Count - 10); i < conversation.Count; i++) { prompt.Append(conversation[i].Role); prompt.Append(": "); prompt.AppendLine(conversation[i].Text); }
            prompt.Append("ИИ: ");
            return prompt.ToString();
        }

        /// <summary>
        /// The trimmed answer must start with the prefix (ordinal) and end with "]]". The text
        /// between them, trimmed, is the command name. Example: "[[COMMAND: screenshot ]]" gives
        /// "screenshot", while "[[COMMAND:]]" gives an empty name and returns false.
        /// </summary>
        private static bool TryExtractCommandDirective(string answer, out string commandName)
        {
            commandName = string.Empty;
            if (string.IsNullOrWhiteSpace(answer)) return false;
            string trimmed = answer.Trim();
            if (!trimmed.StartsWith("[[COMMAND:", StringComparison.Ordinal) || !trimmed.EndsWith("]]")) return false;
            commandName = trimmed.Substring("[[COMMAND:".Length, trimmed.Length - "[[COMMAND:".Length - 2).Trim();
            return !string.IsNullOrWhiteSpace(commandName);
        }

        /// <summary>
        /// Drops the oldest turns until 16 remain, which is eight user and AI exchanges.
        /// </summary>
        private void TrimConversation() { while (conversation.Count > 16) conversation.RemoveAt(0); }
        
        /// <summary>
        /// Ignored during a send. Resets the history, the conversation and lastAiResponse, and
        /// greys out the speak button until the next answer.
        /// </summary>
        private void ClearButton_Click(object sender, EventArgs e)
        {
            if (requestInProgress) return;
            conversation.Clear(); chatHistory.Clear();
            lastAiResponse = ""; speakLastButton.Enabled = false; speakLastButton.ForeColor = ThemeManager.GrayText;
            AppendSystemMessage("Чат очищен."); messageTextBox.Focus();
        }

        private void AppendSystemMessage(string text) { AppendMessage("Система", text, ThemeManager.GrayText); }
        
        /// <summary>
        /// Writes a blank separator line, then the author line and the trimmed body in their own
        /// colours and fonts. Moving SelectionStart to the end before each AppendText makes that
        /// text take the selection's colour and font. Finally it scrolls to the end.
        /// </summary>
        private void AppendMessage(string author, string text, Color authorColor)
        {
            if (chatHistory == null || chatHistory.IsDisposed) return;
            if (chatHistory.TextLength > 0) chatHistory.AppendText(Environment.NewLine);
            chatHistory.SelectionStart = chatHistory.TextLength; chatHistory.SelectionColor = authorColor; chatHistory.SelectionFont = new Font("Segoe UI Semibold", 9.5F); chatHistory.AppendText(author + Environment.NewLine);
            chatHistory.SelectionStart = chatHistory.TextLength; chatHistory.SelectionColor = ThemeManager.TextColor; chatHistory.SelectionFont = new Font("Segoe UI", 10F); chatHistory.AppendText(text.Trim() + Environment.NewLine);
            chatHistory.SelectionStart = chatHistory.TextLength; chatHistory.ScrollToCaret();
        }

        private void RefreshStatus()
        {
             var config = ConfigManager.GetConfig();
             // When AI is disabled only the warning is shown, and the TTS state is left out.
             if (!config.EnableAI) { SetStatus("ИИ выкл", ThemeManager.WarningColor); return; }
             string provider = TelegramBotService.GetActiveAIProviderDisplayName();
             string ttsStatus = ttsService != null && ttsService.IsReady ? " | TTS: OK" : " | TTS: OFF";
             SetStatus(provider + ttsStatus, ThemeManager.SuccessColor);
        }

        private void SetStatus(string text, Color color)
        {
            // Guards against calls made before CreateHeader has built the label.
            if (statusLabel == null) return;
            statusLabel.Text = text; statusLabel.ForeColor = color;
        }

        /// <summary>
        /// Role is the label printed before each turn's text in the prompt.
        /// </summary>
        private sealed class ChatTurn { public string Role { get; set; } public string Text { get; set; } }
    }
}
