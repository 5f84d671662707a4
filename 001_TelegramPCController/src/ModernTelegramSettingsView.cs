using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telegram.Bot;
using TelegramPCController.Models;

namespace TelegramPCController
{
    /// <summary>
    /// Settings panel for the bot token, chat id, weather city, tray, update and proxy options. The
    /// constructor builds every control first and only then fills them from the saved
    /// configuration. The aiOnly flag changes only the header title and subtitle.
    /// </summary>
    public class ModernTelegramSettingsView : UserControl
    {
        private TextBox tokenTextBox;
        private TextBox chatIdTextBox;
        private TextBox weatherCityTextBox;
        private CheckBox hideToTrayCheckBox;
        private CheckBox autoUpdateCheckBox;
        private CheckBox criticalUpdateCheckBox;
        private CheckBox useProxyCheckBox;
        private Button testBotButton;
        private Button tokenToggleButton;
        private Button chatIdToggleButton;
        private Button checkNowButton;
        private Button proxySettingsButton;
        private Button saveButton;
        private Button viewLogsButton;
        private Label botStatusLabel;
        private Label updateStatusLabel;
        private bool isTokenVisible;
        private bool isChatIdVisible;

        public ModernTelegramSettingsView() : this(false)
        {
        }

        public ModernTelegramSettingsView(bool aiOnly)
        {
            InitializeUI(aiOnly);
            // This must run after InitializeUI because it writes into text boxes and check boxes
            // that InitializeUI creates. In the other order these fields are still null and
            // loading throws.
            LoadCurrentSettings();
        }

        /// <summary>
        /// Raises the host form's minimum size to at least 1050x700 but never lowers a larger
        /// existing minimum. For example, a form minimum of 1200x600 becomes 1200x700. FindForm is
        /// null until the control sits inside a form, and this runs again on every re-parent.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);

            Form form = FindForm();
            if (form != null)
            {
                int minWidth = Math.Max(form.MinimumSize.Width, 1050);
                int minHeight = Math.Max(form.MinimumSize.Height, 700);
                form.MinimumSize = new Size(minWidth, minHeight);
            }
        }

        private void InitializeUI(bool aiOnly)
        {
            SuspendLayout();
            // Clearing first means a repeat call rebuilds the panel instead of stacking a second
            // layout on top of the first.
            Controls.Clear();

            Dock = DockStyle.Fill;
            BackColor = ThemeManager.Background;
            AutoScroll = false;
            MinimumSize = new Size(1000, 640);
            Padding = new Padding(14);

            GroupBox telegramGroup = CreateTelegramGroup();
            GroupBox updatesGroup = CreateUpdatesGroup();

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = ThemeManager.Background,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.AutoScroll = false;
            // The header and footer have fixed heights and the content row gets the rest. At the
            // 640 px minimum height with 14 px padding on each side, the content row gets 640 - 28
            // - 52 - 58 = 502 px. Scrolling is off, so both groups have to fit in that space.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            layout.Controls.Add(CreateHeaderPanel(aiOnly), 0, 0);
            layout.Controls.Add(CreateContentPanel(aiOnly, telegramGroup, updatesGroup), 0, 1);
            layout.Controls.Add(CreateFooterPanel(), 0, 2);

            Controls.Add(layout);
            ResumeLayout(true);
        }

        private Control CreateHeaderPanel(bool aiOnly)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(2, 0, 2, 6),
                BackColor = ThemeManager.Background
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));

            Label title = new Label
            {
                Text = aiOnly ? "Настройка ИИ" : "Настройки Telegram",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = ThemeManager.PrimaryColor,
                AutoEllipsis = true
            };

            Label subtitle = new Label
            {
                Text = aiOnly
                    ? "Провайдеры, модели и параметры генерации"
                    : "Бот, погода, обновления, прокси",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9F),
                ForeColor = ThemeManager.GrayText,
                AutoEllipsis = true
            };

            table.Controls.Add(title, 0, 0);
            table.Controls.Add(subtitle, 1, 0);
            return table;
        }

        private Control CreateContentPanel(bool aiOnly, GroupBox telegramGroup, GroupBox updatesGroup)
        {
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            content.AutoScroll = false;
            content.BackColor = ThemeManager.Background;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            telegramGroup.Margin = new Padding(0, 0, 4, 0);
            // The two 4 px inner margins leave an 8 px gap between the equal halves.
            updatesGroup.Margin = new Padding(4, 0, 0, 0);

            content.Controls.Add(telegramGroup, 0, 0);
            content.Controls.Add(updatesGroup, 1, 0);
            return content;
        }

        private GroupBox CreateTelegramGroup()
        {
            GroupBox group = CreateGroupBox("Telegram-бот");
            // CreateSettingsTable adds four 36 px rows. They are cleared and replaced here,
            // otherwise the table would hold eight row styles. The two editor rows get 40 px, the
            // test row 48 px, and the tray check box takes the remaining height.
            TableLayoutPanel table = CreateSettingsTable(4, 104f);
            table.RowStyles.Clear();
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            tokenTextBox = CreateTextBox(true);
            tokenToggleButton = CreateEyeButton(ToggleTokenVisibility);
            AddLabeledControl(table, 0, "Токен:", CreateSecretEditor(tokenTextBox, tokenToggleButton));

            chatIdTextBox = CreateTextBox(true);
            chatIdToggleButton = CreateEyeButton(ToggleChatIdVisibility);
            AddLabeledControl(table, 1, "Chat ID:", CreateSecretEditor(chatIdTextBox, chatIdToggleButton));

            TableLayoutPanel token = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 3, 0, 3),
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background
            };
            // The test button gets a fixed 116 px column, and the status text uses the rest of the
            // row.
            token.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116f));
            token.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            testBotButton = new Button
            {
                Text = "Проверить",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 8, 2),
                Font = new Font("Segoe UI", 9F)
            };
            ThemeManager.ApplyButtonStyle(testBotButton, true);
            testBotButton.Click += TestBotButton_Click;

            botStatusLabel = new Label
            {
                Text = "Не проверен",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = ThemeManager.GrayText,
                Margin = Padding.Empty
            };
            token.Controls.Add(testBotButton, 0, 0);
            token.Controls.Add(botStatusLabel, 1, 0);
            table.Controls.Add(token, 0, 2);
            // Spanning both columns lets the test button start under the label column instead of
            // beside it.
            table.SetColumnSpan(token, 2);

            hideToTrayCheckBox = CreateCheckBox("Сворачивать в трей при запуске");
            table.Controls.Add(hideToTrayCheckBox, 0, 3);
            table.SetColumnSpan(hideToTrayCheckBox, 2);

            group.Controls.Add(table);
            return group;
        }

        private GroupBox CreateUpdatesGroup()
        {
            GroupBox group = CreateGroupBox("Обновления, прокси и погода");
            // The seven row styles must line up with the row indexes 0 to 6 used in the
            // Controls.Add calls below. The status label sits in the last, percent-sized row and
            // absorbs the leftover height.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(10, 12, 10, 8),
                Margin = Padding.Empty
            };
            table.AutoScroll = false;
            table.BackColor = ThemeManager.Background;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            autoUpdateCheckBox = CreateCheckBox("Проверять обновления при запуске");
            criticalUpdateCheckBox = CreateCheckBox("Уведомлять о критических обновлениях");
            useProxyCheckBox = CreateCheckBox("Использовать прокси для подключений");

            FlowLayoutPanel weatherRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 2),
                BackColor = ThemeManager.Background
            };
            weatherRow.Controls.Add(new Label
            {
                Text = "Город для погоды:",
                Width = 125,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = ThemeManager.TextColor,
                Font = new Font("Segoe UI", 9F),
                Margin = Padding.Empty
            });
            weatherCityTextBox = CreateTextBox(false);
            weatherCityTextBox.Width = 170;
            // CreateTextBox docks to Fill, so the dock is reset here so the fixed 170 px width
            // applies inside the flow row.
            weatherCityTextBox.Dock = DockStyle.None;
            weatherRow.Controls.Add(weatherCityTextBox);

            checkNowButton = new Button
            {
                Text = "Проверить обновления",
                Dock = DockStyle.Left,
                Width = 220,
                Height = 36,
                Margin = new Padding(0, 3, 0, 3),
                Font = new Font("Segoe UI", 9F)
            };
            ThemeManager.ApplyButtonStyle(checkNowButton, true);
            // The lambda awaits the Task-returning method, which catches errors from the update
            // check itself. This keeps a failed check from escaping through the void event
            // handler.
            checkNowButton.Click += async (object s, EventArgs e) => await CheckNowButton_Click();

            proxySettingsButton = new Button
            {
                Text = "Настройка прокси",
                Dock = DockStyle.Left,
                Width = 220,
                Height = 36,
                Margin = new Padding(0, 3, 0, 3),
                Font = new Font("Segoe UI", 9F)
            };
            ThemeManager.ApplyButtonStyle(proxySettingsButton, false);
            proxySettingsButton.Click += ProxySettingsButton_Click;

            updateStatusLabel = new Label
            {
                Text = "Статус: не проверено",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = ThemeManager.GrayText,
                Padding = new Padding(1, 4, 0, 0)
            };

            table.Controls.Add(autoUpdateCheckBox, 0, 0);
            table.Controls.Add(criticalUpdateCheckBox, 0, 1);
            table.Controls.Add(useProxyCheckBox, 0, 2);
            table.Controls.Add(weatherRow, 0, 3);
            table.Controls.Add(checkNowButton, 0, 4);
            table.Controls.Add(proxySettingsButton, 0, 5);
            table.Controls.Add(updateStatusLabel, 0, 6);

            group.Controls.Add(table);
            return group;
        }

        private Control CreateFooterPanel()
        {
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(2, 8, 2, 0),
                BackColor = ThemeManager.Background
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));

            Label logPath = new Label
            {
                Text = "Лог: " + GetLogFilePath(),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = ThemeManager.GrayText,
                Font = new Font("Segoe UI", 8F)
            };

            // In a right-to-left flow the first control added ends up rightmost. Save is added
            // before Logs so it lands at the right edge, and its 8 px left margin separates the
            // two buttons.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background
            };
            saveButton = new Button
            {
                Text = "Сохранить",
                Width = 150,
                Height = 40,
                Margin = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };
            ThemeManager.ApplyButtonStyle(saveButton, true);
            saveButton.Click += SaveButton_Click;

            viewLogsButton = new Button
            {
                Text = "Логи",
                Width = 100,
                Height = 40,
                Margin = Padding.Empty,
                Font = new Font("Segoe UI", 9F)
            };
            ThemeManager.ApplyButtonStyle(viewLogsButton, false);
            viewLogsButton.Click += (object s, EventArgs e) => Logger.OpenLogsInViewer();

            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(viewLogsButton);
            footer.Controls.Add(logPath, 0, 0);
            footer.Controls.Add(buttons, 1, 0);
            return footer;
        }

        private GroupBox CreateGroupBox(string text)
        {
            return new GroupBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
                Padding = Padding.Empty,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = ThemeManager.TextColor,
                BackColor = ThemeManager.Background
            };
        }

        private TableLayoutPanel CreateSettingsTable(int rows, float labelWidth)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
                Margin = Padding.Empty,
                Padding = new Padding(10, 12, 10, 8)
            };
            table.AutoScroll = false;
            table.BackColor = ThemeManager.Background;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            // The label column keeps the fixed width passed in, and the editor column takes all
            // remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int row = 0; row < rows; row++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            }
            return table;
        }

        private void AddLabeledControl(TableLayoutPanel table, int row, string labelText, Control control)
        {
            Label label = CreateLabel(labelText, ContentAlignment.MiddleRight);
            label.Margin = new Padding(0, 2, 7, 2);
            control.Margin = new Padding(0, 3, 0, 3);
            control.Dock = DockStyle.Fill;
            table.Controls.Add(label, 0, row);
            table.Controls.Add(control, 1, row);
        }

        private Label CreateLabel(string text, ContentAlignment alignment)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = alignment,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.7F),
                ForeColor = ThemeManager.TextColor,
                Margin = Padding.Empty
            };
        }

        private TextBox CreateTextBox(bool password)
        {
            TextBox box = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F)
            };
            box.BorderStyle = BorderStyle.FixedSingle;
            box.UseSystemPasswordChar = password;
            box.BackColor = System.Drawing.Color.FromArgb(16, 18, 24);
            box.ForeColor = ThemeManager.TextColor;
            box.Margin = Padding.Empty;
            ThemeManager.ApplyTextBoxStyle(box);
            return box;
        }

        private CheckBox CreateCheckBox(string text)
        {
            CheckBox check = new CheckBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                AutoSize = false
            };
            check.TextAlign = ContentAlignment.MiddleLeft;
            check.Font = new Font("Segoe UI", 9F);
            check.ForeColor = ThemeManager.TextColor;
            check.Margin = Padding.Empty;
            ThemeManager.ApplyCheckBoxStyle(check);
            return check;
        }

        private Button CreateEyeButton(EventHandler clickHandler)
        {
            Button button = new Button
            {
                Text = "👁",
                Dock = DockStyle.Right,
                Width = 36
            };
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = ThemeManager.CardBackground;
            button.ForeColor = ThemeManager.TextColor;
            button.Cursor = Cursors.Hand;
            // Taking the button out of the tab order means Tab moves between fields and skips the
            // eye buttons.
            button.TabStop = false;
            button.Margin = Padding.Empty;
            button.FlatAppearance.BorderSize = 0;
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// Docking is applied in reverse z-order, so the button, added second, is docked first and
        /// takes the right 36 px. The Fill-docked text box then gets the rest. If the two Add calls
        /// are swapped, the text box fills the whole panel and the button sits on top of it.
        /// </summary>
        private Control CreateSecretEditor(TextBox textBox, Button toggleButton)
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.CardBackground
            };
            panel.Controls.Add(textBox);
            panel.Controls.Add(toggleButton);
            return panel;
        }

        /// <summary>
        /// This is %AppData%\TelegramPCController\app_log.txt and is used only for the footer text.
        /// Any failure to build the path falls back to a readable message, so the label always gets
        /// a value.
        /// </summary>
        private string GetLogFilePath()
        {
            try
            {
                return Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TelegramPCController"), "app_log.txt");
            }
            catch
            {
                return "не удалось определить";
            }
        }

        private void ToggleTokenVisibility(object sender, EventArgs e)
        {
            isTokenVisible = !isTokenVisible;
            SetPasswordVisibility(tokenTextBox, tokenToggleButton, isTokenVisible);
        }

        private void ToggleChatIdVisibility(object sender, EventArgs e)
        {
            isChatIdVisible = !isChatIdVisible;
            SetPasswordVisibility(chatIdTextBox, chatIdToggleButton, isChatIdVisible);
        }

        /// <summary>
        /// The selection is captured before switching the password mode and restored afterwards, so
        /// showing or hiding the text does not move the caret. The restored length is clamped so
        /// start plus length never passes the end of the text. For example, with start 5, length 10
        /// and 8 characters, the length becomes 3. The null guard covers calls made before the
        /// controls exist.
        /// </summary>
        private void SetPasswordVisibility(TextBox textBox, Button button, bool visible)
        {
            if (textBox == null || button == null)
            {
                return;
            }

            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;
            textBox.UseSystemPasswordChar = !visible;
            // The lock icon means the text is currently shown, and the eye icon means it is
            // masked.
            button.Text = visible ? "🔒" : "👁";

            if (selectionStart <= textBox.TextLength)
            {
                textBox.SelectionStart = selectionStart;
                textBox.SelectionLength = Math.Min(selectionLength, textBox.TextLength - selectionStart);
            }
        }

        /// <summary>
        /// A null token or chat id loads as an empty field. A blank stored city shows "Москва", so
        /// the next save writes that city back even if the user never typed it.
        /// </summary>
        private void LoadCurrentSettings()
        {
            Config config = ConfigManager.GetConfig();
            tokenTextBox.Text = config.BotToken ?? string.Empty;
            chatIdTextBox.Text = config.ChatId ?? string.Empty;
            weatherCityTextBox.Text = string.IsNullOrWhiteSpace(config.WeatherCity) ? "Москва" : config.WeatherCity;
            hideToTrayCheckBox.Checked = config.HideToTray;
            autoUpdateCheckBox.Checked = config.AutoCheckUpdates;
            criticalUpdateCheckBox.Checked = config.NotifyCriticalUpdates;
            useProxyCheckBox.Checked = config.UseProxy;
        }

        /// <summary>
        /// This tests the token currently in the text box, not the saved one, and it stores
        /// nothing. An empty or whitespace token is rejected before any network call. The button
        /// stays disabled until the finally block, which prevents overlapping tests.
        /// </summary>
        private async void TestBotButton_Click(object sender, EventArgs e)
        {
            string token = tokenTextBox.Text.Trim();
            if (string.IsNullOrEmpty(token))
            {
                SetBotStatus("Введите токен", System.Drawing.Color.OrangeRed);
                return;
            }

            testBotButton.Enabled = false;
            SetBotStatus("Подключение...", System.Drawing.Color.Orange);

            try
            {
                Logger.LogInfo("Тестирование текущего токена Telegram API...");
                Telegram.Bot.TelegramBotClient bot = TelegramBotService.CreateClient(token);
                // ConfigureAwait(true) resumes on the UI thread, which the status label updates
                // below require.
                Telegram.Bot.Types.User me = await bot.GetMe().ConfigureAwait(true);
                if (me != null)
                {
                    // The @username is preferred, and the first name is used when the bot has no
                    // username.
                    string display = string.IsNullOrWhiteSpace(me.Username) ? me.FirstName : "@" + me.Username;
                    SetBotStatus("OK: " + display, System.Drawing.Color.LimeGreen);
                    Logger.LogInfo("Подключение к Telegram API успешно: " + display);
                }
                else
                {
                    SetBotStatus("Нет ответа", System.Drawing.Color.OrangeRed);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка тестирования Telegram API", ex);
                // Long error messages are cut off by the label's ellipsis. The full exception goes
                // to the log.
                SetBotStatus("Ошибка: " + ex.Message, System.Drawing.Color.OrangeRed);
            }
            finally
            {
                testBotButton.Enabled = true;
            }
        }

        private void SetBotStatus(string text, System.Drawing.Color color)
        {
            if (botStatusLabel == null)
            {
                return;
            }

            botStatusLabel.Text = text;
            botStatusLabel.ForeColor = color;
        }

        /// <summary>
        /// The button is disabled while the check runs so checks cannot overlap. The early return
        /// in the error branch still passes through finally, which restores the button's text and
        /// enabled state.
        /// </summary>
        private async Task CheckNowButton_Click()
        {
            checkNowButton.Enabled = false;
            checkNowButton.Text = "Проверка...";
            updateStatusLabel.Text = "Статус: проверяется...";
            updateStatusLabel.ForeColor = System.Drawing.Color.Orange;

            try
            {
                UpdateChecker.UpdateCheckResult result = await UpdateChecker.CheckForUpdatesAsync().ConfigureAwait(true);
                if (result.Error)
                {
                    updateStatusLabel.Text = "Статус: ошибка " + result.Message;
                    updateStatusLabel.ForeColor = System.Drawing.Color.OrangeRed;
                    UpdateChecker.ShowErrorMessage(result.Message);
                    return;
                }

                if (result.HasUpdate)
                {
                    updateStatusLabel.Text = "Статус: доступно обновление";
                    updateStatusLabel.ForeColor = System.Drawing.Color.Orange;
                    UpdateChecker.ShowUpdateDialog(result.CurrentVersion);
                }
                else
                {
                    updateStatusLabel.Text = "Статус: актуальная версия";
                    updateStatusLabel.ForeColor = System.Drawing.Color.LimeGreen;
                    UpdateChecker.ShowSuccessMessage(result.CurrentVersion);
                }
            }
            catch (Exception ex)
            {
                updateStatusLabel.Text = "Статус: ошибка " + ex.Message;
                updateStatusLabel.ForeColor = System.Drawing.Color.OrangeRed;
                Logger.LogError("Ошибка проверки обновлений", ex);
            }
            finally
            {
                checkNowButton.Enabled = true;
                checkNowButton.Text = "Проверить обновления";
            }
        }

        /// <summary>
        /// The proxy window is opened modally with this panel as its owner and is disposed when it
        /// closes. A failure to open it is reported in a message box and not rethrown.
        /// </summary>
        private void ProxySettingsButton_Click(object sender, EventArgs e)
        {
            try
            {
                using (ProxySettingsForm form = new ProxySettingsForm())
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка открытия окна прокси:\n" + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Both fields are required after trimming. The chat id must parse as a non-zero long, and
        /// negative values pass. For example, "-100123" is accepted, while "0", "12a" and "" are
        /// rejected. The trimmed text is stored, not the parsed number.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            string token = tokenTextBox.Text.Trim();
            string chatId = chatIdTextBox.Text.Trim();

            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(chatId))
            {
                MessageBox.Show("Введите токен Telegram-бота и Chat ID.", "Не заполнены обязательные поля",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            long parsedChatId;
            if (!long.TryParse(chatId, out parsedChatId) || parsedChatId == 0)
            {
                MessageBox.Show("Chat ID должен быть целым числом и не может быть равен нулю.", "Неверный Chat ID",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            saveButton.Enabled = false;
            try
            {
                Config config = ConfigManager.GetConfig();
                config.BotToken = token;
                config.ChatId = chatId;
                config.HideToTray = hideToTrayCheckBox.Checked;
                config.AutoCheckUpdates = autoUpdateCheckBox.Checked;
                config.NotifyCriticalUpdates = criticalUpdateCheckBox.Checked;
                config.UseProxy = useProxyCheckBox.Checked;
                // The city may be saved empty. On the next load it then shows as "Москва".
                config.WeatherCity = weatherCityTextBox.Text.Trim();
                ConfigManager.SaveConfig(config);

                // A running bot is restarted so it picks up the new settings, with Stop called
                // before Start. A bot that is stopped stays stopped.
                if (TelegramBotService.IsRunning)
                {
                    TelegramBotService.Stop();
                    TelegramBotService.Start();
                }

                MessageBox.Show("Настройки сохранены.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка сохранения настроек Telegram", ex);
                MessageBox.Show("Ошибка сохранения настроек:\n" + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Save is enabled again whether or not saving succeeded.
                saveButton.Enabled = true;
            }
        }
    }
}
