/*
 * Builds a fixed-size account window entirely in code and binds its labels to the current sign-in,
 * membership and order state. The constructor creates the value controls and then lays them out.
 * RefreshText copies the state from AuthStateService and LicenseService into those controls. The
 * buttons call the auth and license services or IAuthApiClient, then refresh the labels and write
 * the outcome to a shared status line. The chosen avatar and the last order number are kept in
 * fields between clicks, so saving the profile and refreshing the order depend on earlier actions
 * in the same window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace GameMicSoundboard.App;

public sealed class AccountView : Window
{
    private readonly AuthStateService _authStateService;
    private readonly LicenseService _licenseService;
    private readonly IAuthApiClient _authApiClient;
    private readonly TextBlock _accountText;
    private readonly TextBlock _loginText;
    private readonly TextBlock _membershipText;
    private readonly TextBlock _planText;
    private readonly TextBlock _expiresText;
    private readonly TextBlock _syncText;
    private readonly TextBlock _orderText;
    private readonly WpfTextBox _nicknameBox;
    private readonly System.Windows.Controls.Image _avatarImage;
    private readonly TextBlock _statusText;
    /// <summary>
    /// Avatar sent on the next profile save; null means the default avatar, and RefreshText resets
    /// it to the signed-in user's stored avatar.
    /// </summary>
    private string? _currentAvatarDataUrl;
    /// <summary>
    /// Order number of the last order shown; RefreshOrderAsync only queries the server while this
    /// is non-blank, and it lasts only as long as this window.
    /// </summary>
    private string? _currentOrderNo;

    public AccountView(AuthStateService authStateService, LicenseService licenseService, IAuthApiClient authApiClient)
    {
        _authStateService = authStateService;
        _licenseService = licenseService;
        _authApiClient = authApiClient;
        Title = "账号中心";
        Width = 560;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Brush("#101722");
        Foreground = System.Windows.Media.Brushes.White;
        // The value controls are created before BuildContent because the layout adds these same
        // instances, and later updates write to them through the fields.
        _accountText = ValueText();
        _loginText = ValueText();
        _membershipText = ValueText();
        _planText = ValueText();
        _expiresText = ValueText();
        _syncText = ValueText();
        _orderText = ValueText();
        _nicknameBox = Input("");
        _avatarImage = new System.Windows.Controls.Image { Width = 56, Height = 56, Stretch = System.Windows.Media.Stretch.UniformToFill };
        _statusText = new TextBlock { Foreground = System.Windows.Media.Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
        Content = new System.Windows.Controls.ScrollViewer
        {
            Content = BuildContent(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Runs after the tree is built so every row shows the current account and license state
        // when the window opens.
        RefreshText();
    }

    private UIElement BuildContent()
    {
        StackPanel root = new() { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock
        {
            Text = "账号中心",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#FF4058"),
            Margin = new Thickness(0, 0, 0, 16)
        });

        root.Children.Add(Row("当前账号", _accountText));
        root.Children.Add(Row("登录状态", _loginText));
        root.Children.Add(Row("会员状态", _membershipText));
        root.Children.Add(Row("当前套餐", _planText));
        root.Children.Add(Row("VIP 到期", _expiresText));
        root.Children.Add(Row("授权同步", _syncText));
        root.Children.Add(Row("订单状态", _orderText));
        root.Children.Add(ProfilePanel());

        WrapPanel actions = new() { Margin = new Thickness(0, 18, 0, 12) };
        // Blocks disabled accounts before any license call; otherwise it reloads the license,
        // redraws every label, then chooses a message by checking SyncRequired before the
        // pending-sync flag.
        actions.Children.Add(Button("刷新授权", async (_, _) =>
        {
            if (_authStateService.IsDisabled)
            {
                _statusText.Text = "账号已被禁用，请联系管理员。";
                return;
            }

            await _licenseService.RefreshAsync();
            RefreshText();
            _statusText.Text = _licenseService.Current.State == MembershipState.SyncRequired
                ? "授权需重新同步。"
                : _licenseService.Current.IsPendingSync ? "授权状态待同步。" : "授权已刷新。";
        }, true));
        actions.Children.Add(Button("升级 VIP", async (_, _) => await CreateOrderAsync()));
        actions.Children.Add(Button("刷新订单状态", async (_, _) => await RefreshOrderAsync()));
        // Logout runs synchronously, and RefreshText then shows the signed-out state, clearing the
        // nickname box and avatar.
        actions.Children.Add(Button("退出登录", (_, _) =>
        {
            _authStateService.Logout();
            RefreshText();
            _statusText.Text = "已退出登录。";
        }));
        root.Children.Add(actions);
        root.Children.Add(_statusText);
        return root;
    }

    private UIElement ProfilePanel()
    {
        StackPanel panel = new() { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = "资料设置",
            Foreground = Brush("#FF4058"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 8)
        });

        StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Border avatarFrame = new()
        {
            Width = 64,
            Height = 64,
            Background = Brush("#0B111A"),
            BorderBrush = Brush("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Child = _avatarImage
        };
        row.Children.Add(avatarFrame);

        StackPanel editor = new() { Margin = new Thickness(12, 0, 0, 0), Width = 410 };
        editor.Children.Add(new TextBlock { Text = "昵称", Foreground = System.Windows.Media.Brushes.LightGray, Margin = new Thickness(0, 0, 0, 6) });
        editor.Children.Add(_nicknameBox);
        WrapPanel buttons = new() { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(Button("选择头像", (_, _) => ChooseAvatar()));
        // Only the pending avatar is reset here; the stored profile changes only when the profile
        // is saved.
        buttons.Children.Add(Button("恢复默认头像", (_, _) =>
        {
            _currentAvatarDataUrl = null;
            _avatarImage.Source = AvatarImageService.LoadAvatarImage(null);
        }));
        buttons.Children.Add(Button("保存资料", async (_, _) => await SaveProfileAsync(), true));
        editor.Children.Add(buttons);
        row.Children.Add(editor);
        panel.Children.Add(row);
        return panel;
    }

    private void ChooseAvatar()
    {
        OpenFileDialog dialog = new()
        {
            Title = "选择头像",
            Filter = "头像图片|*.png;*.jpg;*.jpeg;*.webp"
        };
        // ShowDialog returns null or false when the dialog is cancelled, so only an explicit true
        // goes on to read the file.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // CreateAvatarDataUrl and LoadAvatarImage can both throw on a bad file, and the catch
        // keeps the previously chosen avatar value unless the first call succeeded.
        try
        {
            _currentAvatarDataUrl = AvatarImageService.CreateAvatarDataUrl(dialog.FileName);
            _avatarImage.Source = AvatarImageService.LoadAvatarImage(_currentAvatarDataUrl);
            _statusText.Text = "头像已选择，请点击保存资料。";
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
            WpfMessageBox.Show(this, ex.Message, "头像设置失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task SaveProfileAsync()
    {
        if (_authStateService.IsDisabled)
        {
            _statusText.Text = "账号已被禁用，请联系管理员。";
            return;
        }

        if (!_authStateService.IsLoggedIn)
        {
            _statusText.Text = "请先登录账号，再保存资料。";
            return;
        }

        // Trims before the length check, so "  abc  " is stored as "abc" (3 characters); Length
        // counts UTF-16 code units, so some characters count as two toward the 24 limit.
        var nickname = _nicknameBox.Text.Trim();
        if (nickname.Length > 24)
        {
            _statusText.Text = "昵称最多 24 个字符。";
            return;
        }

        try
        {
            // A blank nickname is sent as null rather than an empty string, and the avatar sent is
            // whatever ChooseAvatar, the reset button or the last RefreshText left in the field.
            await _authStateService.UpdateProfileAsync(string.IsNullOrWhiteSpace(nickname) ? null : nickname, _currentAvatarDataUrl);
            RefreshText();
            _statusText.Text = "资料已保存。";
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
            WpfMessageBox.Show(this, ex.Message, "资料保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task CreateOrderAsync()
    {
        if (_authStateService.IsDisabled)
        {
            _statusText.Text = "账号已被禁用，请联系管理员。";
            return;
        }

        if (!_authStateService.IsLoggedIn)
        {
            _statusText.Text = "请先登录账号，再升级 VIP。";
            return;
        }

        // The order is applied before the browser is opened, so the order number is kept even if
        // launching the payment URL throws; RunOrderActionAsync then shows that error.
        await RunOrderActionAsync(async () =>
        {
            var order = await _authApiClient.CreateOrderAsync("vip_yearly");
            ApplyOrder(order);
            if (!string.IsNullOrWhiteSpace(order.PaymentUrl))
            {
                // UseShellExecute lets the operating system open the URL with the default browser
                // instead of treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(order.PaymentUrl)
                {
                    UseShellExecute = true
                });
            }
            // Replaces the status that ApplyOrder just wrote, so after creating an order the user
            // sees the payment prompt instead of the per-status message.
            _statusText.Text = $"订单已创建：{order.OrderNo}，请在打开的页面完成支付。";
        });
    }

    private async Task RefreshOrderAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentOrderNo))
        {
            _statusText.Text = "暂无可刷新的订单。";
            return;
        }

        await RunOrderActionAsync(async () =>
        {
            // The lambda reads the field when it runs, after the blank check above, and ApplyOrder
            // may then replace it with the number the server returns.
            var order = await _authApiClient.GetOrderAsync(_currentOrderNo);
            ApplyOrder(order);
        });
    }

    /// <summary>
    /// Shows a processing message first, then runs the action; any exception replaces the status
    /// with its message and shows no dialog, unlike the profile methods.
    /// </summary>
    private async Task RunOrderActionAsync(Func<Task> action)
    {
        try
        {
            _statusText.Text = "正在处理订单...";
            await action();
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Both the order row and the status line are derived from the same response; for status
    /// "pending" the row reads "&lt;orderNo&gt; · 待支付".
    /// </summary>
    private void ApplyOrder(OrderResponse order)
    {
        _currentOrderNo = order.OrderNo;
        _orderText.Text = $"{order.OrderNo} · {FormatOrderStatus(order.Status)}";
        _statusText.Text = OrderStatusMessage(order);
    }

    /// <summary>
    /// Rebuilds every label from service state; it also overwrites the nickname box and the pending
    /// avatar, so unsaved edits are lost whenever a refresh, save or logout calls it.
    /// </summary>
    private void RefreshText()
    {
        var user = _authStateService.CurrentUser;
        var status = _licenseService.Current;
        _accountText.Text = user is null ? "未登录" : $"{user.DisplayName}（{user.AccountName}）";
        _loginText.Text = _authStateService.AccountStatus switch
        {
            AccountStatus.Active => "已登录",
            AccountStatus.Disabled => "账号已被禁用",
            _ => "未登录"
        };
        // A disabled account hides the real membership state and plan, while the expiry and sync
        // rows still show the license values.
        _membershipText.Text = _authStateService.IsDisabled ? "Disabled" : FormatMembership(status.State);
        _planText.Text = _authStateService.IsDisabled ? "账号已被禁用" : status.PlanText;
        _expiresText.Text = status.ExpiresAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "无";
        // The sync row has three cases: SyncRequired wins, then pending sync, which also notes
        // when the local cache is in use, then the last sync time in local time.
        _syncText.Text = status.State == MembershipState.SyncRequired
            ? "授权需重新同步"
            : status.IsPendingSync
                ? status.IsFromCache ? "授权状态待同步（使用本地缓存）" : "授权状态待同步"
                : $"已同步 {status.SyncedAt.LocalDateTime:yyyy-MM-dd HH:mm}";
        // Keeps the current order text when an order number exists, because the license and
        // account refresh has no order data of its own.
        _orderText.Text = string.IsNullOrWhiteSpace(_currentOrderNo) ? "无" : _orderText.Text;
        _nicknameBox.Text = user?.Nickname ?? "";
        _currentAvatarDataUrl = user?.AvatarDataUrl;
        _avatarImage.Source = AvatarImageService.LoadAvatarImage(_currentAvatarDataUrl);
    }

    private static string FormatMembership(MembershipState state)
    {
        return state switch
        {
            MembershipState.Free => "Free",
            MembershipState.VIP => "VIP",
            MembershipState.VIPExpired => "VIPExpired",
            MembershipState.SyncError => "SyncError",
            MembershipState.SyncRequired => "SyncRequired",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Known server statuses map to display text; any other value, including an unexpected casing,
    /// is shown as sent.
    /// </summary>
    private static string FormatOrderStatus(string status)
    {
        return status switch
        {
            "pending" => "待支付",
            "paid" => "已支付",
            "failed" => "支付失败",
            "cancelled" => "已取消",
            "refunded" => "已退款",
            "expired" => "已过期",
            _ => status
        };
    }

    /// <summary>
    /// The fallback includes the raw status, so an unknown value is still visible to the user.
    /// </summary>
    private static string OrderStatusMessage(OrderResponse order)
    {
        return order.Status switch
        {
            "pending" => $"订单待支付：{order.OrderNo}",
            "paid" => "订单已支付，请点击刷新授权同步 VIP。",
            "failed" => "订单支付失败，请重新创建订单。",
            "cancelled" => "订单已取消，请重新创建订单。",
            "refunded" => "订单已退款，授权以服务器状态为准。",
            "expired" => "订单已过期，请重新创建订单。",
            _ => $"订单状态：{order.Status}"
        };
    }

    /// <summary>
    /// Two columns: a fixed 96-pixel label column and a star column that gives the value the
    /// remaining width; the label stays in column 0 by default.
    /// </summary>
    private static UIElement Row(string label, TextBlock value)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = System.Windows.Media.Brushes.LightGray,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    private static TextBlock ValueText()
    {
        return new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
    }

    private static WpfTextBox Input(string text)
    {
        return new WpfTextBox
        {
            Text = text,
            Height = 34,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.White,
            Background = Brush("#0B111A"),
            BorderBrush = Brush("#334155"),
            CaretBrush = Brush("#FF4058")
        };
    }

    /// <summary>
    /// The primary flag switches only the colours; the handler is attached directly, so async
    /// lambdas passed here run as fire-and-forget event handlers.
    /// </summary>
    private static WpfButton Button(string text, RoutedEventHandler click, bool primary = false)
    {
        WpfButton button = new()
        {
            Content = text,
            MinWidth = 92,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 8),
            Foreground = System.Windows.Media.Brushes.White,
            Background = primary ? Brush("#FF4058") : Brush("#17263A"),
            BorderBrush = primary ? Brush("#FF6D7D") : Brush("#33465F")
        };
        button.Click += click;
        return button;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        // ColorConverter parses the hex string, so a malformed value throws at construction time;
        // every call creates a new brush instance.
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
}
