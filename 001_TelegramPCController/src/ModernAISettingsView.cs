/*
 * Builds a settings panel for AI replies and copies values between its controls and the shared
 * config object. The constructor builds the controls first and then loads values from
 * ConfigManager into them; Save validates the active section, writes every field back, saves, and
 * asks TelegramBotService to reload. There are two sections: a hosted-router section and a
 * direct/paid section. A provider combo and a tab control each select one of them, and their
 * handlers keep the two selections in step. The isLoadingSettings flag makes the preset, protocol
 * and tab handlers skip their side effects while LoadCurrentSettings fills the fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelegramPCController
{
    /// <summary>
    /// Every control field is assigned during InitializeUI, so any code that reads them must run
    /// after the constructor's first call.
    /// </summary>
    public class ModernAISettingsView : UserControl
    {
        /// <summary>
        /// Master switch. Toggling it enables or disables all AI inputs through
        /// UpdateAIControlsState; validation in SaveButton_Click runs only when it is checked.
        /// </summary>
        private CheckBox enableAICheckBox;
        /// <summary>
        /// Index 0 selects the first section and index 1 the direct/paid section. This index
        /// decides the AIProvider value that is saved, and aiTabControl mirrors it.
        /// </summary>
        private ComboBox providerComboBox;
        /// <summary>
        /// Tab 0 holds the first section and tab 1 the paid one. Its Selecting handler writes the
        /// chosen tab back into providerComboBox.
        /// </summary>
        private TabControl aiTabControl;
        private TabPage openRouterTabPage;
        private TabPage paidTabPage;

        private TextBox apiKeyTextBox;
        private TextBox apiEndpointTextBox;
        private ComboBox modelComboBox;
        private TextBox botNameTextBox;
        private Button apiKeyToggleButton;
        /// <summary>
        /// Tracks whether the first API key is shown as plain text. It flips on each eye-button
        /// click and starts false, matching the masked text box.
        /// </summary>
        private bool isApiKeyVisible;

        /// <summary>
        /// Item 0 is a placeholder that applies nothing. Any other item overwrites most
        /// paid-section fields, and the combo is reset to 0 on load.
        /// </summary>
        private ComboBox presetComboBox;
        private TextBox paidProviderNameTextBox;
        private TextBox paidApiKeyTextBox;
        private TextBox paidApiEndpointTextBox;
        private ComboBox paidModelComboBox;
        private TextBox paidBotNameTextBox;
        /// <summary>
        /// Holds exactly two items, the first being the default protocol. Its change handler
        /// adjusts the auth header, scheme and version fields to match.
        /// </summary>
        private ComboBox paidProtocolComboBox;
        private TextBox paidAuthHeaderTextBox;
        private TextBox paidAuthSchemeTextBox;
        private TextBox paidAnthropicVersionTextBox;
        private Button paidApiKeyToggleButton;
        /// <summary>
        /// Same role as isApiKeyVisible, but for the paid-section key field.
        /// </summary>
        private bool isPaidApiKeyVisible;

        private NumericUpDown temperatureNumericUpDown;
        private NumericUpDown topPNumericUpDown;
        private NumericUpDown tokenLimitNumericUpDown;

        private Button saveButton;
        private Button viewLogsButton;
        private Label statusLabel;
        /// <summary>
        /// True only inside LoadCurrentSettings. It stops the preset, protocol and tab handlers
        /// from rewriting values that were just loaded.
        /// </summary>
        private bool isLoadingSettings;

        public ModernAISettingsView()
        {
            // The order matters: LoadCurrentSettings writes straight into the control fields,
            // which are null until InitializeUI has created them.
            InitializeUI();
            LoadCurrentSettings();
        }

        /// <summary>
        /// Runs each time the view is attached to a new parent. It only raises the hosting form's
        /// minimum size and never lowers it. For example, a form minimum of 800x900 becomes
        /// 1050x900, so the layout below is not squeezed.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // FindForm returns null while the view is not yet in a form; in that case nothing
            // changes until a later parent change.
            var parentForm = FindForm();
            if (parentForm != null)
            {
                int minWidth = Math.Max(parentForm.MinimumSize.Width, 1050);
                int minHeight = Math.Max(parentForm.MinimumSize.Height, 700);
                parentForm.MinimumSize = new Size(minWidth, minHeight);
            }
        }

        /// <summary>
        /// Lays the view out as a three-row grid: a fixed header, a content row that takes all
        /// remaining height, and a fixed footer holding the status text and buttons.
        /// </summary>
        private void InitializeUI()
        {
            // Layout is suspended while the control tree is built so it is calculated once, when
            // ResumeLayout(true) runs at the end.
            SuspendLayout();
            // Clears any existing children so that calling this again does not stack a second
            // layout on top of the first.
            Controls.Clear();
            Dock = DockStyle.Fill;
            BackColor = ThemeManager.Background;
            AutoScroll = false;
            MinimumSize = new Size(1000, 640);
            Padding = new Padding(14);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = ThemeManager.Background,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoScroll = false
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            // The single percent row takes whatever height the two absolute rows (52 and 58
            // pixels) leave, so only the content area grows with the window.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.Controls.Add(CreateHeaderPanel(), 0, 0);
            root.Controls.Add(CreateContentPanel(), 0, 1);
            root.Controls.Add(CreateFooterPanel(), 0, 2);
            Controls.Add(root);
            ResumeLayout(true);
        }

        /// <summary>
        /// Header row with a bold title on the left (65%) and a right-aligned subtitle (35%).
        /// AutoEllipsis cuts both off cleanly when the width runs short.
        /// </summary>
        private Control CreateHeaderPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(2, 0, 2, 6),
                BackColor = ThemeManager.Background
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));

            var title = new Label
            {
                Text = "Настройка ИИ",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                ForeColor = ThemeManager.PrimaryColor,
                AutoEllipsis = true
            };
            var subtitle = new Label
            {
                Text = "Провайдеры, модели (включая работающие в РФ) и параметры генерации",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = ThemeManager.GrayText,
                AutoEllipsis = true
            };
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(subtitle, 1, 0);
            return panel;
        }

        /// <summary>
        /// Wraps the AI group in a one-cell table that fills the content row; the group's margin is
        /// removed so it reaches the edges.
        /// </summary>
        private Control CreateContentPanel()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background,
                AutoScroll = false
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var group = CreateAIGroup();
            group.Margin = Padding.Empty;
            table.Controls.Add(group, 0, 0);
            return table;
        }

        /// <summary>
        /// Stacks the provider header row (42 px), the tabbed editors (remaining height) and the
        /// generation parameters (78 px) inside one titled group box.
        /// </summary>
        private GroupBox CreateAIGroup()
        {
            var box = CreateGroupBox("Интеграция с ИИ");
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10, 10, 10, 8),
                Margin = Padding.Empty,
                BackColor = ThemeManager.Background,
                AutoScroll = false
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            table.Controls.Add(CreateAIHeaderRow(), 0, 0);
            table.Controls.Add(CreateAITabControl(), 0, 1);
            table.Controls.Add(CreateGenerationGroup(), 0, 2);
            box.Controls.Add(table);
            return box;
        }

        /// <summary>
        /// Builds the row with the enable checkbox, the provider label and the provider combo. The
        /// label column is fixed at 90 px; the other two columns split the rest 40/60.
        /// </summary>
        private Control CreateAIHeaderRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));

            enableAICheckBox = CreateCheckBox("Включить ответы ИИ");
            // At this point the other controls do not exist yet, which is why
            // UpdateAIControlsState checks every field for null.
            enableAICheckBox.CheckedChanged += (s, e) => UpdateAIControlsState();
            var providerLabel = CreateLabel("Провайдер:", ContentAlignment.MiddleRight);
            providerComboBox = CreateComboBox();
            // The item order is meaningful: code elsewhere treats index 1 as the paid section and
            // any other index as the first section.
            providerComboBox.Items.Add("OpenRouter (бесплатные и облачные модели)");
            providerComboBox.Items.Add("Прямой / Платный API (DeepSeek, Ollama, РФ-шлюзы)");
            providerComboBox.SelectedIndexChanged += ProviderComboBox_SelectedIndexChanged;

            row.Controls.Add(enableAICheckBox, 0, 0);
            row.Controls.Add(providerLabel, 1, 0);
            row.Controls.Add(providerComboBox, 2, 0);
            return row;
        }

        /// <summary>
        /// Creates the two tab pages in the same order as the provider combo items, so tab index
        /// and combo index always mean the same section.
        /// </summary>
        private Control CreateAITabControl()
        {
            aiTabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 5),
                Font = new Font("Segoe UI", 9F),
                Appearance = TabAppearance.Normal,
                Multiline = false
            };

            // AutoScroll on the pages lets the fixed-height rows scroll when the window is shorter
            // than the content.
            openRouterTabPage = new TabPage("OpenRouter")
            {
                BackColor = ThemeManager.CardBackground,
                Padding = new Padding(8),
                AutoScroll = true
            };
            paidTabPage = new TabPage("Прямой API / Пресеты для РФ (DeepSeek, Ollama, VseGPT)")
            {
                BackColor = ThemeManager.CardBackground,
                Padding = new Padding(8),
                AutoScroll = true
            };

            openRouterTabPage.Controls.Add(CreateOpenRouterSettings());
            paidTabPage.Controls.Add(CreatePaidSettings());
            aiTabControl.TabPages.Add(openRouterTabPage);
            aiTabControl.TabPages.Add(paidTabPage);
            // Wired after the pages are added, so adding them does not fire the handler before the
            // provider combo is ready.
            aiTabControl.Selecting += AIProviderTab_Selecting;
            return aiTabControl;
        }

        /// <summary>
        /// Builds a four-field form (key, endpoint, model, display name) plus a hint label that
        /// fills the rest of the page.
        /// </summary>
        private Control CreateOpenRouterSettings()
        {
            // CreateSettingsTable adds five 36 px rows, which are replaced straight away: four
            // fixed rows for the fields and a percent row so the hint label gets all the leftover
            // height.
            var table = CreateSettingsTable(5, 120F);
            table.RowStyles.Clear();
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            apiKeyTextBox = CreateTextBox(true);
            apiKeyToggleButton = CreateEyeButton(ToggleApiKeyVisibility);
            // The key text box starts masked and sits in a panel together with its visibility
            // toggle.
            AddLabeledControl(table, 0, "API-ключ:", CreateSecretEditor(apiKeyTextBox, apiKeyToggleButton));

            apiEndpointTextBox = CreateTextBox(false);
            AddLabeledControl(table, 1, "Endpoint:", apiEndpointTextBox);

            // Editable, so any model id can be typed in; the combo's Text, not SelectedItem, is
            // what gets loaded and saved.
            modelComboBox = CreateEditableComboBox();
            modelComboBox.Items.AddRange(new object[] {
                "openrouter/free",
                "deepseek/deepseek-r1:free",
                "deepseek/deepseek-chat:free",
                "deepseek/deepseek-chat",
                "deepseek/deepseek-r1",
                "qwen/qwen-2.5-72b-instruct",
                "qwen/qwen-2.5-coder-32b-instruct",
                "meta-llama/llama-3.3-70b-instruct:free",
                "mistralai/mistral-small-24b-instruct-2501:free",
                "google/gemini-2.0-flash-exp:free",
                "google/gemini-flash-1.5:free"
            });
            AddLabeledControl(table, 2, "Модель:", modelComboBox);

            botNameTextBox = CreateTextBox(false);
            AddLabeledControl(table, 3, "Имя в ответе:", botNameTextBox);

            var note = new Label
            {
                Text = "Рекомендуемые модели для РФ (отличный русский язык, без блокировок):\n" +
                       "• deepseek/deepseek-r1:free (мощная модель рассуждений, бесплатно)\n" +
                       "• deepseek/deepseek-chat:free (быстрый DeepSeek V3, бесплатно)\n" +
                       "• qwen/qwen-2.5-72b-instruct (топовый русский язык от Alibaba)\n" +
                       "• openrouter/free (автовыбор доступной бесплатной модели)",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = ThemeManager.GrayText,
                Font = new Font("Segoe UI", 8.2F),
                AutoEllipsis = true,
                Padding = new Padding(2, 6, 0, 0)
            };
            // The hint spans both columns so its text is not squeezed into the 120 px label
            // column.
            table.Controls.Add(note, 0, 4);
            table.SetColumnSpan(note, 2);
            return table;
        }

        /// <summary>
        /// Builds the ten-row paid-section form. A preset picker fills in the other fields, and the
        /// protocol, header, scheme and version fields control how requests authenticate.
        /// </summary>
        private Control CreatePaidSettings()
        {
            var table = CreateSettingsTable(10, 132F);
            table.RowStyles.Clear();
            // Ten percent rows of 10% each split the page height evenly, unlike the fixed 36 px
            // rows CreateSettingsTable set up.
            for (int i = 0; i < 10; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));

            presetComboBox = CreateComboBox();
            presetComboBox.Items.AddRange(new object[]
            {
                "-- Выберите готовый пресет (для РФ) --",
                "DeepSeek API (Прямой доступ из РФ, без VPN)",
                "Ollama (Локально на ПК, 100% бесплатно, без интернета)",
                "LM Studio (Локально на ПК, бесплатно)",
                "VseGPT (Российский агрегатор, оплата картами РФ)",
                "ProxyAPI (Шлюз РФ, карты МИР)",
                "GigaChat (Сбер, РФ)",
                "Qwen / DashScope (Alibaba, работает в РФ)",
                "OpenAI (через прокси)",
                "Anthropic Claude (через прокси)"
            });
            // Set before the handler is attached, so this first selection does not run the preset
            // logic.
            presetComboBox.SelectedIndex = 0;
            presetComboBox.SelectedIndexChanged += PresetComboBox_SelectedIndexChanged;
            AddLabeledControl(table, 0, "Пресет (РФ):", presetComboBox);

            paidProviderNameTextBox = CreateTextBox(false);
            AddLabeledControl(table, 1, "Название:", paidProviderNameTextBox);

            paidApiKeyTextBox = CreateTextBox(true);
            paidApiKeyToggleButton = CreateEyeButton(TogglePaidApiKeyVisibility);
            AddLabeledControl(table, 2, "API-ключ:", CreateSecretEditor(paidApiKeyTextBox, paidApiKeyToggleButton));

            paidApiEndpointTextBox = CreateTextBox(false);
            AddLabeledControl(table, 3, "Endpoint:", paidApiEndpointTextBox);

            paidModelComboBox = CreateEditableComboBox();
            // This starting list is replaced whenever a preset is applied; the typed Text is still
            // what gets saved.
            paidModelComboBox.Items.AddRange(new object[] { "deepseek-chat", "deepseek-reasoner", "qwen2.5:7b", "deepseek-r1:8b", "llama3.2:3b", "local-model", "gpt-4o-mini", "gpt-4o", "claude-3-5-sonnet-20241022" });
            AddLabeledControl(table, 4, "Модель:", paidModelComboBox);

            paidBotNameTextBox = CreateTextBox(false);
            AddLabeledControl(table, 5, "Имя в ответе:", paidBotNameTextBox);

            paidProtocolComboBox = CreateComboBox();
            paidProtocolComboBox.Items.Add("OpenAI");
            paidProtocolComboBox.Items.Add("Anthropic");
            // Keeps the auth fields consistent when the user switches protocol by hand; see
            // ApplyProtocolDefaults.
            paidProtocolComboBox.SelectedIndexChanged += PaidProtocolComboBox_SelectedIndexChanged;
            AddLabeledControl(table, 6, "Протокол:", paidProtocolComboBox);

            paidAuthHeaderTextBox = CreateTextBox(false);
            AddLabeledControl(table, 7, "Auth header:", paidAuthHeaderTextBox);

            paidAuthSchemeTextBox = CreateTextBox(false);
            AddLabeledControl(table, 8, "Auth scheme:", paidAuthSchemeTextBox);

            paidAnthropicVersionTextBox = CreateTextBox(false);
            AddLabeledControl(table, 9, "Anthropic ver.:", paidAnthropicVersionTextBox);
            return table;
        }

        /// <summary>
        /// Applies a preset chosen from presetComboBox. The branch is picked by the start of the
        /// item text, case-insensitively, so renaming an item means updating its prefix check too.
        /// Each branch overwrites the name, endpoint, protocol, header, scheme and display name,
        /// replaces the model list and selects its first entry, and posts a status hint. The API
        /// key is kept, except that the two local-server branches fill in a dummy value when the
        /// key is blank.
        /// </summary>
        private void PresetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skips the placeholder item (0), a cleared selection (-1), and any change made while
            // settings are loading.
            if (isLoadingSettings || presetComboBox.SelectedIndex <= 0) return;
            string preset = Convert.ToString(presetComboBox.SelectedItem);
            if (preset.StartsWith("DeepSeek", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "DeepSeek";
                paidApiEndpointTextBox.Text = "https://api.deepseek.com/chat/completions";
                // Changing the protocol here can fire PaidProtocolComboBox_SelectedIndexChanged,
                // which runs ApplyProtocolDefaults; the explicit header and scheme writes that
                // follow overwrite whatever it set.
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "DeepSeek";
                // The model list is cleared and refilled, and index 0 is then selected, which also
                // sets the combo's Text to the first preset model.
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "deepseek-chat", "deepseek-reasoner" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран DeepSeek (прямой доступ из РФ). Введите ключ с platform.deepseek.com";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("Ollama", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "Ollama";
                // Only filled when blank, so a key the user already typed is kept; the save
                // validation does not require a key for loopback endpoints anyway.
                if (string.IsNullOrWhiteSpace(paidApiKeyTextBox.Text)) paidApiKeyTextBox.Text = "ollama";
                paidApiEndpointTextBox.Text = "http://localhost:11434/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "Ollama AI";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "qwen2.5:7b", "deepseek-r1:8b", "llama3.2:3b", "mistral:latest" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбрана Ollama (локально на ПК). Запустите Ollama ('ollama run qwen2.5:7b').";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("LM Studio", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "LM Studio";
                if (string.IsNullOrWhiteSpace(paidApiKeyTextBox.Text)) paidApiKeyTextBox.Text = "lm-studio";
                paidApiEndpointTextBox.Text = "http://localhost:1234/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "LM Studio AI";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "local-model", "qwen2.5-7b-instruct", "deepseek-r1-distill-qwen-7b" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран LM Studio (локально). Включите сервер в LM Studio на порту 1234.";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("VseGPT", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "VseGPT";
                paidApiEndpointTextBox.Text = "https://api.vsegpt.ru/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "VseGPT";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "deepseek/deepseek-chat", "openai/gpt-4o-mini", "qwen/qwen-2.5-72b-instruct", "anthropic/claude-3-5-sonnet" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран VseGPT (шлюз в РФ, оплата рублями). Введите ключ с vsegpt.ru";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("ProxyAPI", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "ProxyAPI";
                paidApiEndpointTextBox.Text = "https://api.proxyapi.ru/openai/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "ProxyAPI";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "gpt-4o-mini", "gpt-4o", "chatgpt-4o-latest" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран ProxyAPI (шлюз в РФ, карты МИР). Введите ключ с proxyapi.ru";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("GigaChat", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "GigaChat";
                paidApiEndpointTextBox.Text = "https://gigachat.devices.sberbank.ru/api/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "GigaChat";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "GigaChat", "GigaChat-Plus", "GigaChat-Pro" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран GigaChat (Сбер). Введите токен авторизации Сбера.";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("Qwen", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "Qwen";
                paidApiEndpointTextBox.Text = "https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "Qwen AI";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "qwen-plus", "qwen-max", "qwen-turbo" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран Qwen (Alibaba DashScope). Введите ключ DashScope.";
                statusLabel.ForeColor = ThemeManager.PrimaryColor;
            }
            else if (preset.StartsWith("OpenAI", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "OpenAI";
                paidApiEndpointTextBox.Text = "https://api.openai.com/v1/chat/completions";
                SelectComboValue(paidProtocolComboBox, "OpenAI");
                paidAuthHeaderTextBox.Text = "Authorization";
                paidAuthSchemeTextBox.Text = "Bearer";
                paidBotNameTextBox.Text = "ChatGPT";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "gpt-4o-mini", "gpt-4o", "o1-mini" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран OpenAI (требуется зарубежный аккаунт или прокси).";
                // This branch and the last one use the warning color instead of the primary color
                // for the status text.
                statusLabel.ForeColor = ThemeManager.WarningColor;
            }
            else if (preset.StartsWith("Anthropic", StringComparison.OrdinalIgnoreCase))
            {
                paidProviderNameTextBox.Text = "Anthropic";
                paidApiEndpointTextBox.Text = "https://api.anthropic.com/v1/messages";
                // The second protocol item. This branch also sets an empty scheme and a version
                // value, which no other branch touches.
                SelectComboValue(paidProtocolComboBox, "Anthropic");
                paidAuthHeaderTextBox.Text = "x-api-key";
                // Empty on purpose: with this header style the key is sent without a scheme
                // prefix, and saving keeps the empty string.
                paidAuthSchemeTextBox.Text = "";
                paidAnthropicVersionTextBox.Text = "2023-06-01";
                paidBotNameTextBox.Text = "Claude";
                paidModelComboBox.Items.Clear();
                paidModelComboBox.Items.AddRange(new object[] { "claude-3-5-sonnet-20241022", "claude-3-5-haiku-20241022" });
                paidModelComboBox.SelectedIndex = 0;
                statusLabel.Text = "Выбран Anthropic Claude (требуется зарубежный аккаунт или прокси).";
                statusLabel.ForeColor = ThemeManager.WarningColor;
            }
        }

        /// <summary>
        /// One row of three label/number pairs. The fixed label columns are 98, 55 and 98 px, and
        /// the editors share the rest 24/22/54.
        /// </summary>
        private GroupBox CreateGenerationGroup()
        {
            var box = CreateGroupBox("Параметры генерации");
            box.Margin = new Padding(0, 3, 0, 0);
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Padding = new Padding(8, 8, 8, 6),
                Margin = Padding.Empty,
                BackColor = ThemeManager.Background
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));

            // Temperature ranges 0 to 2 (default 0.7) and Top P ranges 0 to 1 (default 0.8), both
            // with two decimals and 0.05 steps.
            temperatureNumericUpDown = CreateNumeric(0M, 2M, 0.7M, 2, 0.05M);
            topPNumericUpDown = CreateNumeric(0M, 1M, 0.8M, 2, 0.05M);
            // The token limit is a whole number from 1 to 128000, default 2048, changing by 128
            // per step; it is saved with decimal.ToInt32.
            tokenLimitNumericUpDown = CreateNumeric(1M, 128000M, 2048M, 0, 128M);
            tokenLimitNumericUpDown.ThousandsSeparator = true;

            table.Controls.Add(CreateLabel("Температура:", ContentAlignment.MiddleRight), 0, 0);
            table.Controls.Add(temperatureNumericUpDown, 1, 0);
            table.Controls.Add(CreateLabel("Top P:", ContentAlignment.MiddleRight), 2, 0);
            table.Controls.Add(topPNumericUpDown, 3, 0);
            table.Controls.Add(CreateLabel("Макс. токены:", ContentAlignment.MiddleRight), 4, 0);
            table.Controls.Add(tokenLimitNumericUpDown, 5, 0);
            box.Controls.Add(table);
            return box;
        }

        /// <summary>
        /// Footer: the status text takes the left 52%, and the buttons sit right-aligned in the
        /// remaining 48%.
        /// </summary>
        private Control CreateFooterPanel()
        {
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(2, 8, 2, 0),
                BackColor = ThemeManager.Background
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));

            statusLabel = new Label
            {
                Text = "",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = ThemeManager.GrayText,
                Font = new Font("Segoe UI", 8.5F)
            };

            // RightToLeft flow places the first control added (Save) at the far right and Logs to
            // its left.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = ThemeManager.Background
            };

            saveButton = new Button { Text = "Сохранить", Width = 150, Height = 40, Margin = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            ThemeManager.ApplyButtonStyle(saveButton, true);
            saveButton.Click += SaveButton_Click;

            viewLogsButton = new Button { Text = "Логи", Width = 100, Height = 40, Margin = Padding.Empty, Font = new Font("Segoe UI", 9F) };
            ThemeManager.ApplyButtonStyle(viewLogsButton, false);
            // Opening logs does not depend on the AI settings and stays available while the AI
            // controls are disabled.
            viewLogsButton.Click += (s, e) => Logger.OpenLogsInViewer();

            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(viewLogsButton);

            footer.Controls.Add(statusLabel, 0, 0);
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

        /// <summary>
        /// Creates a two-column form grid with a fixed label column of labelWidth pixels and a
        /// value column that fills the rest, plus one 36 px row for each of rows. Callers may
        /// replace the row styles afterwards.
        /// </summary>
        private TableLayoutPanel CreateSettingsTable(int rows, float labelWidth)
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
                Margin = Padding.Empty,
                Padding = new Padding(10, 12, 10, 8),
                AutoScroll = false,
                BackColor = ThemeManager.Background
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            return table;
        }

        /// <summary>
        /// Puts a right-aligned label in column 0 and the editor in column 1 of the given row. It
        /// also sets the editor's Dock and Margin, replacing whatever the caller set.
        /// </summary>
        private void AddLabeledControl(TableLayoutPanel table, int row, string labelText, Control control)
        {
            var label = CreateLabel(labelText, ContentAlignment.MiddleRight);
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

        /// <summary>
        /// When password is true the text is masked with the system password character until
        /// SetPasswordVisibility unmasks it.
        /// </summary>
        private TextBox CreateTextBox(bool password)
        {
            var tb = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = password,
                BackColor = Color.FromArgb(16, 18, 24),
                ForeColor = ThemeManager.TextColor,
                Margin = Padding.Empty
            };
            ThemeManager.ApplyTextBoxStyle(tb);
            return tb;
        }

        /// <summary>
        /// DropDownList lets the user pick only listed items, which is why protocol and preset
        /// values can be matched exactly by SelectComboValue.
        /// </summary>
        private ComboBox CreateComboBox()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                BackColor = ThemeManager.CardBackground,
                ForeColor = ThemeManager.TextColor,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// DropDown style allows free text, so model names missing from the list can still be
        /// entered.
        /// </summary>
        private ComboBox CreateEditableComboBox()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                BackColor = Color.FromArgb(16, 18, 24),
                ForeColor = ThemeManager.TextColor,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Creates a numeric editor. The value must lie between minimum and maximum, otherwise
        /// NumericUpDown throws; SetNumericValue clamps loaded values for that reason.
        /// </summary>
        private NumericUpDown CreateNumeric(decimal minimum, decimal maximum, decimal value, int decimalPlaces, decimal increment)
        {
            return new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                DecimalPlaces = decimalPlaces,
                Increment = increment,
                Font = new Font("Segoe UI", 9F),
                BackColor = Color.FromArgb(16, 18, 24),
                ForeColor = ThemeManager.TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(2, 2, 6, 2)
            };
        }

        private CheckBox CreateCheckBox(string text)
        {
            var cb = new CheckBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F),
                ForeColor = ThemeManager.TextColor,
                Margin = Padding.Empty
            };
            ThemeManager.ApplyCheckBoxStyle(cb);
            return cb;
        }

        /// <summary>
        /// Makes the small toggle button that reveals a secret. TabStop is off so keyboard focus
        /// moves from field to field without stopping on it.
        /// </summary>
        private Button CreateEyeButton(EventHandler clickHandler)
        {
            var button = new Button
            {
                Text = "👁",
                Dock = DockStyle.Right,
                Width = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = ThemeManager.CardBackground,
                ForeColor = ThemeManager.TextColor,
                Cursor = Cursors.Hand,
                TabStop = false,
                Margin = Padding.Empty
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// Groups a secret text box with its eye button. WinForms lays out docked controls in
        /// reverse order of addition, so the right-docked button, added second, gets its 36 px
        /// first and the fill text box takes the rest.
        /// </summary>
        private Control CreateSecretEditor(TextBox textBox, Button toggleButton)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = ThemeManager.CardBackground };
            panel.Controls.Add(textBox);
            panel.Controls.Add(toggleButton);
            return panel;
        }

        /// <summary>
        /// Flips the stored flag and then applies it; the flag, not the text box state, is the
        /// source of truth for the next click.
        /// </summary>
        private void ToggleApiKeyVisibility(object sender, EventArgs e)
        {
            isApiKeyVisible = !isApiKeyVisible;
            SetPasswordVisibility(apiKeyTextBox, apiKeyToggleButton, isApiKeyVisible);
        }

        private void TogglePaidApiKeyVisibility(object sender, EventArgs e)
        {
            isPaidApiKeyVisible = !isPaidApiKeyVisible;
            SetPasswordVisibility(paidApiKeyTextBox, paidApiKeyToggleButton, isPaidApiKeyVisible);
        }

        /// <summary>
        /// Shows or hides a secret by toggling the password character, switches the button glyph,
        /// and then puts back the caret and selection the user had.
        /// </summary>
        private void SetPasswordVisibility(TextBox textBox, Button button, bool visible)
        {
            // Null guard, because the buttons' click handlers could in principle run before both
            // controls exist.
            if (textBox == null || button == null) return;
            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;
            textBox.UseSystemPasswordChar = !visible;
            button.Text = visible ? "🔒" : "👁";
            // Restores the selection only if its start still fits in the text. The length is
            // clamped so the selection does not pass the end: with length 10, start 8 and length
            // 5, the restored length is 2.
            if (selectionStart <= textBox.TextLength)
            {
                textBox.SelectionStart = selectionStart;
                textBox.SelectionLength = Math.Min(selectionLength, textBox.TextLength - selectionStart);
            }
        }

        /// <summary>
        /// Maps the provider combo to the tab control: index 1 shows the paid tab, and any other
        /// index, including -1, shows the first tab. It then refreshes which controls are enabled.
        /// </summary>
        private void ProviderComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns early while the tab control does not exist yet.
            if (aiTabControl == null) return;
            aiTabControl.SelectedIndex = providerComboBox.SelectedIndex == 1 ? 1 : 0;
            UpdateAIControlsState();
        }

        /// <summary>
        /// The reverse link: a tab chosen by the user writes its index into the provider combo, so
        /// the saved provider always matches the visible tab.
        /// </summary>
        private void AIProviderTab_Selecting(object sender, TabControlCancelEventArgs e)
        {
            // While loading, the tab is set directly by LoadCurrentSettings, so the combo is left
            // alone here.
            if (isLoadingSettings || providerComboBox == null) return;
            providerComboBox.SelectedIndex = ReferenceEquals(e.TabPage, paidTabPage) ? 1 : 0;
        }

        private void PaidProtocolComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignored while loading, so stored header, scheme and version values are not replaced
            // by protocol defaults.
            if (isLoadingSettings) return;
            ApplyProtocolDefaults(false);
        }

        /// <summary>
        /// Adjusts the auth fields to the selected protocol. With force false, a field is changed
        /// only if it is blank or still holds the other protocol's default. Switching to the second
        /// protocol turns "Authorization"/"Bearer" into "x-api-key"/empty and fills a blank
        /// version. Switching back turns "x-api-key" into "Authorization" and fills a blank scheme
        /// with "Bearer". A custom header such as "X-Custom" is kept either way.
        /// </summary>
        private void ApplyProtocolDefaults(bool force)
        {
            if (string.Equals(Convert.ToString(paidProtocolComboBox.SelectedItem), "Anthropic", StringComparison.OrdinalIgnoreCase))
            {
                if (force || string.IsNullOrWhiteSpace(paidAuthHeaderTextBox.Text) || string.Equals(paidAuthHeaderTextBox.Text, "Authorization", StringComparison.OrdinalIgnoreCase))
                    paidAuthHeaderTextBox.Text = "x-api-key";
                // Only the exact default scheme is cleared; any other custom scheme is kept.
                if (force || string.Equals(paidAuthSchemeTextBox.Text, "Bearer", StringComparison.OrdinalIgnoreCase))
                    paidAuthSchemeTextBox.Text = string.Empty;
                if (force || string.IsNullOrWhiteSpace(paidAnthropicVersionTextBox.Text))
                    paidAnthropicVersionTextBox.Text = "2023-06-01";
            }
            else
            {
                if (force || string.IsNullOrWhiteSpace(paidAuthHeaderTextBox.Text) || string.Equals(paidAuthHeaderTextBox.Text, "x-api-key", StringComparison.OrdinalIgnoreCase))
                    paidAuthHeaderTextBox.Text = "Authorization";
                if (force || string.IsNullOrWhiteSpace(paidAuthSchemeTextBox.Text))
                    paidAuthSchemeTextBox.Text = "Bearer";
            }
        }

        /// <summary>
        /// Copies the saved config into every control, putting a built-in default into each field
        /// that is blank in the config. The flag stays set for the whole method so that setting the
        /// combos does not trigger preset or protocol rewrites.
        /// </summary>
        private void LoadCurrentSettings()
        {
            isLoadingSettings = true;
            try
            {
                var config = ConfigManager.GetConfig();
                enableAICheckBox.Checked = config.EnableAI;

                // A missing key becomes an empty field; unlike the endpoint, model and name
                // fields, it gets no default.
                apiKeyTextBox.Text = config.AIApiKey ?? string.Empty;
                apiEndpointTextBox.Text = string.IsNullOrWhiteSpace(config.AIApiEndpoint) ? "https://openrouter.ai/api/v1/chat/completions" : config.AIApiEndpoint;
                modelComboBox.Text = string.IsNullOrWhiteSpace(config.AIModel) ? "openrouter/free" : config.AIModel;
                botNameTextBox.Text = string.IsNullOrWhiteSpace(config.AIBotName) ? "Free AI" : config.AIBotName;

                // Always starts on the placeholder preset, so loading never applies a preset over
                // the stored values.
                presetComboBox.SelectedIndex = 0;
                paidProviderNameTextBox.Text = string.IsNullOrWhiteSpace(config.PaidAIProviderName) ? "DeepSeek" : config.PaidAIProviderName;
                paidApiKeyTextBox.Text = config.PaidAIApiKey ?? string.Empty;
                paidApiEndpointTextBox.Text = string.IsNullOrWhiteSpace(config.PaidAIApiEndpoint) ? "https://api.deepseek.com/chat/completions" : config.PaidAIApiEndpoint;
                paidModelComboBox.Text = string.IsNullOrWhiteSpace(config.PaidAIModel) ? "deepseek-chat" : config.PaidAIModel;
                paidBotNameTextBox.Text = string.IsNullOrWhiteSpace(config.PaidAIBotName) ? "AI Bot" : config.PaidAIBotName;
                // Any stored protocol other than the second one (case-insensitive), including
                // null, selects the first protocol.
                SelectComboValue(paidProtocolComboBox, string.Equals(config.PaidAIProtocol, "Anthropic", StringComparison.OrdinalIgnoreCase) ? "Anthropic" : "OpenAI");
                // This uses ?? instead of a blank check, so a stored empty header or scheme stays
                // empty; the second protocol's empty scheme relies on this.
                paidAuthHeaderTextBox.Text = config.PaidAIAuthHeader ?? "Authorization";
                paidAuthSchemeTextBox.Text = config.PaidAIAuthScheme ?? "Bearer";
                paidAnthropicVersionTextBox.Text = string.IsNullOrWhiteSpace(config.PaidAIAnthropicVersion) ? "2023-06-01" : config.PaidAIAnthropicVersion;

                // Config values are clamped to each editor's range, for example a stored token
                // limit of 0 loads as 1 and 200000 loads as 128000.
                SetNumericValue(temperatureNumericUpDown, (decimal)config.AITemperature);
                SetNumericValue(topPNumericUpDown, (decimal)config.AITopP);
                SetNumericValue(tokenLimitNumericUpDown, config.AITokenLimit);

                bool paidSelected = string.Equals(config.AIProvider, "Paid", StringComparison.OrdinalIgnoreCase);
                // Setting the combo already moves the tab through its handler; the tab is also set
                // directly so both end up on the same index even if the handler returned early.
                providerComboBox.SelectedIndex = paidSelected ? 1 : 0;
                aiTabControl.SelectedIndex = paidSelected ? 1 : 0;
            }
            finally
            {
                isLoadingSettings = false;
                UpdateAIControlsState();
            }
        }

        /// <summary>
        /// Enables or disables the provider combo, the tabs (and with them every field inside) and
        /// the three numeric editors according to the checkbox. The checkbox and the footer buttons
        /// stay enabled.
        /// </summary>
        private void UpdateAIControlsState()
        {
            bool enabled = enableAICheckBox != null && enableAICheckBox.Checked;
            if (providerComboBox != null) providerComboBox.Enabled = enabled;
            if (aiTabControl != null) aiTabControl.Enabled = enabled;
            if (temperatureNumericUpDown != null) temperatureNumericUpDown.Enabled = enabled;
            if (topPNumericUpDown != null) topPNumericUpDown.Enabled = enabled;
            if (tokenLimitNumericUpDown != null) tokenLimitNumericUpDown.Enabled = enabled;
        }

        /// <summary>
        /// Validates the active section only when AI is enabled, then writes both sections, the
        /// enable flag and the generation parameters to the config, saves it, and notifies the bot
        /// service. The button is disabled during the save and turned back on in finally.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Any index other than 1 counts as the first section, matching how the tab sync treats
            // the index.
            bool paidSelected = providerComboBox.SelectedIndex == 1;
            if (enableAICheckBox.Checked)
            {
                // The first section always needs a key, an endpoint and a model; blank means empty
                // or only whitespace.
                if (!paidSelected && (string.IsNullOrWhiteSpace(apiKeyTextBox.Text) || string.IsNullOrWhiteSpace(apiEndpointTextBox.Text) || string.IsNullOrWhiteSpace(modelComboBox.Text)))
                {
                    MessageBox.Show("Для OpenRouter заполните API-ключ, endpoint и модель.", "Настройки ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The key counts as optional when the endpoint contains a loopback host name or
                // address, matching the local-server presets.
                bool isLocalhost = !string.IsNullOrWhiteSpace(paidApiEndpointTextBox.Text) && 
                                   (paidApiEndpointTextBox.Text.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                    paidApiEndpointTextBox.Text.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0);
                // Because && binds tighter than ||, this reads as paidSelected && ((not local and
                // key blank) || endpoint blank || model blank). For example, a localhost endpoint
                // with no key but a model set passes.
                if (paidSelected && (!isLocalhost && string.IsNullOrWhiteSpace(paidApiKeyTextBox.Text) || string.IsNullOrWhiteSpace(paidApiEndpointTextBox.Text) || string.IsNullOrWhiteSpace(paidModelComboBox.Text)))
                {
                    MessageBox.Show("Для выбранного провайдера заполните API-ключ (если требуется), endpoint и модель.", "Настройки ИИ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            saveButton.Enabled = false;
            try
            {
                // The config object from GetConfig is updated in place before SaveConfig. Both
                // sections are written whichever one is active, so switching providers later keeps
                // the other section's values.
                var config = ConfigManager.GetConfig();
                config.EnableAI = enableAICheckBox.Checked;
                config.AIProvider = paidSelected ? "Paid" : "OpenRouter";

                config.AIApiKey = apiKeyTextBox.Text.Trim();
                config.AIApiEndpoint = apiEndpointTextBox.Text.Trim();
                config.AIModel = modelComboBox.Text.Trim();
                config.AIBotName = botNameTextBox.Text.Trim();

                config.PaidAIProviderName = paidProviderNameTextBox.Text.Trim();
                config.PaidAIApiKey = paidApiKeyTextBox.Text.Trim();
                config.PaidAIApiEndpoint = paidApiEndpointTextBox.Text.Trim();
                config.PaidAIModel = paidModelComboBox.Text.Trim();
                config.PaidAIBotName = paidBotNameTextBox.Text.Trim();
                // The protocol is stored as the selected item's display text, the same string
                // LoadCurrentSettings compares against.
                config.PaidAIProtocol = Convert.ToString(paidProtocolComboBox.SelectedItem) ?? "OpenAI";
                config.PaidAIAuthHeader = paidAuthHeaderTextBox.Text.Trim();
                config.PaidAIAuthScheme = paidAuthSchemeTextBox.Text.Trim();
                config.PaidAIAnthropicVersion = paidAnthropicVersionTextBox.Text.Trim();

                config.AITemperature = (float)temperatureNumericUpDown.Value;
                config.AITopP = (float)topPNumericUpDown.Value;
                config.AITokenLimit = decimal.ToInt32(tokenLimitNumericUpDown.Value);

                ConfigManager.SaveConfig(config);
                // A failed reload is only logged; the settings are already saved, so the success
                // message still shows.
                try { TelegramBotService.RefreshAIConfiguration(); } catch (Exception ex) { Logger.LogError("Не удалось обновить конфигурацию ИИ", ex); }

                statusLabel.Text = "✅ Настройки ИИ сохранены.";
                statusLabel.ForeColor = Color.LimeGreen;
                MessageBox.Show("Настройки ИИ сохранены.\nАктивный провайдер: " + (paidSelected ? config.PaidAIProviderName : "OpenRouter"), "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка сохранения настроек ИИ", ex);
                statusLabel.Text = "❌ Ошибка: " + ex.Message;
                statusLabel.ForeColor = Color.OrangeRed;
                MessageBox.Show("Ошибка сохранения настроек:\n" + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                saveButton.Enabled = true;
            }
        }

        /// <summary>
        /// Selects the item whose text matches value exactly, ignoring case. If none matches, it
        /// falls back to index 0, so the combo must contain at least one item.
        /// </summary>
        private void SelectComboValue(ComboBox comboBox, string value)
        {
            int index = comboBox.FindStringExact(value);
            comboBox.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Clamps value into the editor's range before assigning it, because NumericUpDown.Value
        /// throws for out-of-range values. For example, a temperature of 3.5 becomes 2.
        /// </summary>
        private void SetNumericValue(NumericUpDown control, decimal value)
        {
            if (value < control.Minimum) value = control.Minimum;
            if (value > control.Maximum) value = control.Maximum;
            control.Value = value;
        }
    }
}
