using System;
using System.Drawing;
using System.Windows.Forms;
using TelegramPCController.Models;

namespace TelegramPCController
{
    /// <summary>
    /// Proxy host, port, login and password, kept in Config. Cancel keeps the saved ones.
    /// </summary>
    public class ProxySettingsForm : Form
    {
        private readonly TextBox hostTextBox = new TextBox();
        private readonly TextBox portTextBox = new TextBox();
        private readonly TextBox usernameTextBox = new TextBox();
        private readonly TextBox passwordTextBox = new TextBox { UseSystemPasswordChar = true };

        public ProxySettingsForm()
        {
            Text = "Настройка прокси";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 230);
            BackColor = ThemeManager.Background;
            ForeColor = ThemeManager.TextColor;
            Font = new Font("Segoe UI", 9F);

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(12) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            AddRow(table, 0, "Хост:", hostTextBox);
            AddRow(table, 1, "Порт:", portTextBox);
            AddRow(table, 2, "Логин:", usernameTextBox);
            AddRow(table, 3, "Пароль:", passwordTextBox);

            var saveButton = new Button { Text = "Сохранить", Width = 120, Height = 34 };
            var cancelButton = new Button { Text = "Отмена", Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
            ThemeManager.ApplyButtonStyle(saveButton, true);
            ThemeManager.ApplyButtonStyle(cancelButton, false);
            saveButton.Click += SaveButton_Click;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(cancelButton);
            table.Controls.Add(buttons, 0, 4);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);
            AcceptButton = saveButton;
            CancelButton = cancelButton;

            Config config = ConfigManager.GetConfig();
            hostTextBox.Text = config.ProxyHost ?? string.Empty;
            portTextBox.Text = config.ProxyPort > 0 ? config.ProxyPort.ToString() : string.Empty;
            usernameTextBox.Text = config.ProxyUsername ?? string.Empty;
            passwordTextBox.Text = config.ProxyPassword ?? string.Empty;
        }

        private static void AddRow(TableLayoutPanel table, int row, string label, TextBox box)
        {
            table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, row);
            box.Dock = DockStyle.Fill;
            ThemeManager.ApplyTextBoxStyle(box);
            table.Controls.Add(box, 1, row);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            string port = portTextBox.Text.Trim();
            int parsedPort = 0;
            if (port.Length > 0 && (!int.TryParse(port, out parsedPort) || parsedPort < 1 || parsedPort > 65535))
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535.", "Неверный порт", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Config config = ConfigManager.GetConfig();
            config.ProxyHost = hostTextBox.Text.Trim();
            config.ProxyPort = parsedPort;
            config.ProxyUsername = usernameTextBox.Text.Trim();
            config.ProxyPassword = passwordTextBox.Text;
            ConfigManager.SaveConfig(config);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
