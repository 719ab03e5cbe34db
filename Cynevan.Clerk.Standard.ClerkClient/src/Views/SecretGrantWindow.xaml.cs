/*
 * Lets the user grant stored credentials to unattended tasks, revoke grants and delete
 * credentials. The vault and grant store both live under the data home's "secrets" folder and are
 * opened when the window is constructed. Credentials fill a combo box whose selection drives the
 * info text. Each change to grants or credentials reloads the lists from the stores, so the UI
 * always reflects stored state. Every destructive or granting action asks for OK/Cancel
 * confirmation first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class SecretGrantWindow : Window
    {
        private readonly SecretVault _vault;
        private readonly SecretGrantStore _grants;

        public SecretGrantWindow()
        {
            InitializeComponent();
            // The vault file and the grant store share the same "secrets" directory.
            var secretsDir = Path.Combine(ConfigService.DataHome, "secrets");
            _vault = new SecretVault(Path.Combine(secretsDir, "vault.json"));
            _grants = new SecretGrantStore(secretsDir);
            LoadCredentials();
            RefreshGrants();
        }

        private void LoadCredentials()
        {
            // Sorted case-insensitively by label. Selecting index 0 raises SelectionChanged, which
            // fills the info text for the first credential.
            var rows = _vault.List()
                .OrderBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
                .Select(x => new CredentialRow(x))
                .ToList();
            CredentialBox.ItemsSource = rows;
            if (rows.Count > 0)
            {
                CredentialBox.SelectedIndex = 0;
            }
        }

        private void Credential_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CredentialBox.SelectedItem is not CredentialRow row)
            {
                CredentialInfo.Text = "请选择已保存的凭据。";
                return;
            }

            var item = row.Item;
            // An empty or null AllowedBinaries list gets an explanatory message instead of an
            // empty join.
            var commands = item.AllowedBinaries == null || item.AllowedBinaries.Count == 0
                ? "（未允许任何 CLI/SSH/Git 命令；如需请先重新保存凭据并填写允许命令）"
                : string.Join(", ", item.AllowedBinaries);
            CredentialInfo.Text =
                "用户名：" + item.Username + Environment.NewLine +
                "目标：" + string.Join(", ", item.Targets ?? new List<string>()) + Environment.NewLine +
                "适配器：" + ((item.AllowedAdapters == null || item.AllowedAdapters.Count == 0) ? "（全部默认）" : string.Join(", ", item.AllowedAdapters)) + Environment.NewLine +
                "允许命令：" + commands;
        }

        private void Authorize_Click(object sender, RoutedEventArgs e)
        {
            if (CredentialBox.SelectedItem is not CredentialRow row)
            {
                MessageBox.Show(this, "请先选择凭据。", "无人值守授权", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var item = row.Item;
            var taskId = (TaskIdBox.Text ?? "").Trim();
            // TTL defaults to 8 hours unless the selected item's Tag parses, for example Tag "72"
            // gives 72 hours.
            var ttlHours = 8;
            if (TtlBox.SelectedItem is ComboBoxItem ttl && int.TryParse(ttl.Tag?.ToString(), out var hours))
            {
                ttlHours = hours;
            }
            // Uses must be a positive integer, otherwise it falls back to 1000. It is then capped,
            // so "0" becomes 1000 and "250000" becomes 100000.
            if (!int.TryParse((UsesBox.Text ?? "").Trim(), out var uses) || uses <= 0)
            {
                uses = 1000;
            }
            uses = Math.Min(uses, 100000);

            // A blank task ID issues a grant for any unattended task on this machine; otherwise
            // the grant is scoped to that task ID.
            var scope = string.IsNullOrWhiteSpace(taskId) ? "本机任意无人值守任务" : "任务 " + taskId;
            var answer = MessageBox.Show(
                this,
                "为以下凭据创建无人值守授权？" + Environment.NewLine + Environment.NewLine +
                "凭据：" + item.Label + Environment.NewLine +
                "范围：" + scope + Environment.NewLine +
                "目标：" + string.Join(", ", item.Targets ?? new List<string>()) + Environment.NewLine +
                "适配器：" + ((item.AllowedAdapters == null || item.AllowedAdapters.Count == 0) ? "全部默认" : string.Join(", ", item.AllowedAdapters)) + Environment.NewLine +
                "有效期：" + ttlHours.ToString() + " 小时，可用 " + uses.ToString() + " 次",
                "确认授权",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }

            // The grant copies the credential's label, targets and adapters, with the TTL as a
            // TimeSpan and a fixed reason text.
            var grant = _grants.Issue(item.Label, item.Targets, item.AllowedAdapters, taskId, TimeSpan.FromHours(ttlHours), uses, "设置页手动授权无人值守任务");
            RefreshGrants();
            CredentialInfo.Text = "已创建授权：" + grant.Id + Environment.NewLine + "范围：" + scope + "，有效期 " + ttlHours.ToString() + " 小时。";
        }

        private void DeleteCredential_Click(object sender, RoutedEventArgs e)
        {
            if (CredentialBox.SelectedItem is not CredentialRow row)
            {
                MessageBox.Show(this, "请先选择要删除的凭据。", "删除凭据", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var item = row.Item;
            var answer = MessageBox.Show(
                this,
                "确定删除已保存的凭据？" + Environment.NewLine + Environment.NewLine +
                "凭据：" + item.Label + Environment.NewLine +
                "用户名：" + item.Username + Environment.NewLine +
                "目标：" + string.Join(", ", item.Targets ?? new List<string>()) + Environment.NewLine + Environment.NewLine +
                "该凭据的无人值守授权也会一并撤销。此操作不可恢复。",
                "删除凭据",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }

            // Grants are revoked by label before the credential itself is deleted, so no grant is
            // left pointing at a removed label.
            _grants.RevokeByLabel(item.Label);
            _vault.Delete(item.Label);
            TaskIdBox.Text = "";
            LoadCredentials();
            RefreshGrants();
            // When credentials remain, LoadCredentials has already selected the first one, which
            // overwrites the info text.
            if (CredentialBox.Items.Count == 0)
            {
                CredentialInfo.Text = "暂无已保存凭据。";
                MessageBox.Show(this, "已删除凭据：" + item.Label, "删除凭据", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Revoke_Click(object sender, RoutedEventArgs e)
        {
            var selected = GrantList.SelectedItem as GrantRow;
            if (selected == null)
            {
                MessageBox.Show(this, "请先选中一条授权。", "无人值守授权", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var answer = MessageBox.Show(this, "撤销这条授权？" + Environment.NewLine + Environment.NewLine + selected.Display, "撤销授权", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK)
            {
                return;
            }
            _grants.Revoke(selected.Record.Id);
            RefreshGrants();
        }

        /// <summary>
        /// With no grants, a single placeholder row with an empty Id is shown, so the list never
        /// appears blank.
        /// </summary>
        private void RefreshGrants()
        {
            var rows = _grants.List().Select(x => new GrantRow(x)).ToList();
            GrantList.ItemsSource = rows;
            if (rows.Count == 0)
            {
                GrantList.ItemsSource = new List<GrantRow> { new GrantRow(new SecretGrantRecord { Id = "", Label = "暂无有效授权", ExpiresAt = "", TaskId = "" }) };
            }
        }

        /// <summary>
        /// Wraps a vault item for the combo box; Display shows label and username, and ToString
        /// mirrors it.
        /// </summary>
        private sealed class CredentialRow
        {
            public CredentialRow(SecretVaultItem item)
            {
                Item = item;
            }

            public SecretVaultItem Item { get; }

            public string Display => $"{Item.Label}  ({Item.Username})";

            public override string ToString()
            {
                return Display;
            }
        }

        private sealed class GrantRow
        {
            public GrantRow(SecretGrantRecord record)
            {
                Record = record;
            }

            public SecretGrantRecord Record { get; }

            public string Display
            {
                get
                {
                    // An empty Id marks the placeholder row, which shows only its label.
                    if (string.IsNullOrEmpty(Record.Id))
                    {
                        return Record.Label;
                    }
                    // ExpiresAt is parsed as a DateTimeOffset and shown in local time as MM-dd
                    // HH:mm. Unparsable text shows "-", and a blank task ID shows as any task.
                    var expires = DateTimeOffset.TryParse(Record.ExpiresAt, out var parsed) ? parsed.ToLocalTime().ToString("MM-dd HH:mm") : "-";
                    return $"{Record.Label}  |  {(string.IsNullOrWhiteSpace(Record.TaskId) ? "任意任务" : "任务 " + Record.TaskId)}  |  到期 {expires}  |  剩余 {Record.UsesLeft} 次";
                }
            }

            public override string ToString()
            {
                return Display;
            }
        }
    }
}
