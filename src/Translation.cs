/*
 * Provides every piece of on-screen wording in three languages from one object that WPF screens
 * bind to. Each text property is worked out on each read from a single language field, so nothing
 * is cached and changing the field is enough to change every string. The CurrentLanguage setter
 * raises one change notification with an empty property name, which tells listeners to re-read all
 * properties at once. A static holder builds the one shared instance, choosing the starting
 * language from the system display culture. Later switches are made by setting CurrentLanguage on
 * that instance.
 */
using System.ComponentModel;

namespace NexusPacketSniffer;

/// <summary>
/// The explicit values 0, 1 and 2 keep each member's number fixed even if the members are
/// reordered, so any stored or bound numeric value keeps its meaning.
/// </summary>
public enum Language
{
    TraditionalChinese = 0,
    SimplifiedChinese = 1,
    English = 2
}

/// <summary>
/// Each text property is a switch on _currentLanguage that has two Chinese arms and a discard arm.
/// English and any number outside the enum, such as (Language)7, both get the English text.
/// </summary>
public class Translation : INotifyPropertyChanged
{
    /// <summary>
    /// Bound screens subscribe here; a null value means no one is listening, and OnPropertyChanged
    /// then does nothing.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Starts as English, so a new instance reads English until a setter call changes it.
    /// </summary>
    private Language _currentLanguage = Language.English;

    public Language CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            // Setting the current value again is a no-op and raises no event. For example,
            // assigning English to a fresh instance notifies nothing, because English is already
            // the field's value.
            if (_currentLanguage != value)
            {
                _currentLanguage = value;
                // An empty property name is the INotifyPropertyChanged convention for "all
                // properties changed". Every bound string, IsChinese included, re-reads after one
                // event and none has to be named.
                OnPropertyChanged("");
            }
        }
    }

    /// <summary>
    /// This value depends on the same field, so it needs no event of its own; the empty-name event
    /// in the setter already covers it.
    /// </summary>
    public bool IsChinese => _currentLanguage == Language.TraditionalChinese || _currentLanguage == Language.SimplifiedChinese;

    /// <summary>
    /// Only raises the event; callers decide when. The only call here is after the field has
    /// already been updated, so handlers read the new language.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
        // The null-conditional reads the delegate once, so a handler removed between the check and
        // the call does not cause a null dereference.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Recomputed on every read rather than stored, which is why the setter only has to change the
    /// field and notify.
    /// </summary>
    public string Subtitle => _currentLanguage switch
    {
        Language.TraditionalChinese => "Windows 封包側錄軟體",
        Language.SimplifiedChinese => "Windows 数据包抓取软件",
        _ => "Windows packet capture software"
    };

    public string AdminElevated => _currentLanguage switch
    {
        Language.TraditionalChinese => "已提升權限: Administrator",
        Language.SimplifiedChinese => "已提升权限: Administrator",
        _ => "Elevated: Administrator"
    };

    /// <summary>
    /// Pairs with AdminElevated; the two show opposite elevation states, and "Administrator" stays
    /// untranslated in both Chinese arms.
    /// </summary>
    public string AdminRequired => _currentLanguage switch
    {
        Language.TraditionalChinese => "未提升權限: 需要 Administrator",
        Language.SimplifiedChinese => "未提升权限: 需要 Administrator",
        _ => "Administrator required"
    };

    /// <summary>
    /// Labels like this are separate properties so each XAML element can bind to one name; renaming
    /// one breaks only the bindings that use it.
    /// </summary>
    public string LabelAdapter => _currentLanguage switch
    {
        Language.TraditionalChinese => "網卡",
        Language.SimplifiedChinese => "网卡",
        _ => "Network Adapter"
    };

    /// <summary>
    /// Both Chinese arms keep the English phrase in parentheses, so the label reads the same term
    /// in every language.
    /// </summary>
    public string LabelLocalOnly => _currentLanguage switch
    {
        Language.TraditionalChinese => "只錄本機存取本機 (Loopback only)",
        Language.SimplifiedChinese => "只录本机存取本机 (Loopback only)",
        _ => "Loopback only"
    };

    /// <summary>
    /// The broadcast address is part of the literal in all three languages, so a change to the
    /// filtered address means editing three strings.
    /// </summary>
    public string LabelExcludeBroadcast => _currentLanguage switch
    {
        Language.TraditionalChinese => "排除 IPv4 廣播封包 (255.255.255.255)",
        Language.SimplifiedChinese => "排除 IPv4 广播封包 (255.255.255.255)",
        _ => "Exclude IPv4 broadcast (255.255.255.255)"
    };

    public string LabelSourceIp => _currentLanguage switch
    {
        Language.TraditionalChinese => "來源 IP",
        Language.SimplifiedChinese => "来源 IP",
        _ => "Source IP"
    };

    public string LabelDestinationIp => _currentLanguage switch
    {
        Language.TraditionalChinese => "目的 IP",
        Language.SimplifiedChinese => "目的 IP",
        _ => "Destination IP"
    };

    public string LabelDestinationLocal => _currentLanguage switch
    {
        Language.TraditionalChinese => "目的 IP 是本機",
        Language.SimplifiedChinese => "目的 IP 是本机",
        _ => "Destination IP is Local"
    };

    /// <summary>
    /// Several labels keep "Port" in English in the Chinese arms; only the words around it are
    /// translated.
    /// </summary>
    public string LabelAnyPort => _currentLanguage switch
    {
        Language.TraditionalChinese => "任一端 Port",
        Language.SimplifiedChinese => "任一端 Port",
        _ => "Any Port"
    };

    public string LabelProtocol => _currentLanguage switch
    {
        Language.TraditionalChinese => "協定",
        Language.SimplifiedChinese => "协议",
        _ => "Protocol"
    };

    public string LabelSourcePort => _currentLanguage switch
    {
        Language.TraditionalChinese => "來源 Port",
        Language.SimplifiedChinese => "来源 Port",
        _ => "Source Port"
    };

    public string LabelDestinationPort => _currentLanguage switch
    {
        Language.TraditionalChinese => "目的 Port",
        Language.SimplifiedChinese => "目的 Port",
        _ => "Destination Port"
    };

    public string LabelDuration => _currentLanguage switch
    {
        Language.TraditionalChinese => "錄製時間",
        Language.SimplifiedChinese => "录制时间",
        _ => "Duration"
    };

    public string LabelMaxFile => _currentLanguage switch
    {
        Language.TraditionalChinese => "最大檔案",
        Language.SimplifiedChinese => "最大文件",
        _ => "Max File Size"
    };

    public string LabelOutputFolder => _currentLanguage switch
    {
        Language.TraditionalChinese => "輸出資料夾",
        Language.SimplifiedChinese => "输出文件夹",
        _ => "Output Folder"
    };

    public string LabelActiveAdapters => _currentLanguage switch
    {
        Language.TraditionalChinese => "來源網卡",
        Language.SimplifiedChinese => "来源网卡",
        _ => "Source Adapter"
    };

    /// <summary>
    /// Multi-line help text: each "\n•" starts a bullet line, so the control that shows it has to
    /// keep line breaks. The subnet examples are the same in all three arms and would need editing
    /// in each if the accepted formats change.
    /// </summary>
    public string FilterHelp => _currentLanguage switch
    {
        Language.TraditionalChinese => "篩選邏輯說明：\n• 篩選欄位之間為 AND 關係。\n• 空白欄位代表不限制該條件。\n• IP 可輸入單一位址或 IPv4 網段。\n• IPv4 網段範例：192.168.1.*、172.16.*.*、10.*.*.*、192.168.1。\n• 多個 Port 請使用英文逗號「,」分隔。",
        Language.SimplifiedChinese => "筛选逻辑说明：\n• 筛选字段之间为 AND 关系。\n• 空白字段代表不限制该条件。\n• IP 可输入单一地址或 IPv4 网段。\n• IPv4 网段范例：192.168.1.*、172.16.*.*、10.*.*.*、192.168.1。\n• 多个 Port 请使用英文逗号「,」分隔。",
        _ => "Filter logic description:\n• Filter fields are combined using logical AND.\n• Empty fields are not evaluated.\n• IP fields accept a single address or IPv4 subnet shorthand.\n• IPv4 subnet examples: 192.168.1.*, 172.16.*.*, 10.*.*.*, 192.168.1.\n• Multiple ports must be comma-separated."
    };

    /// <summary>
    /// States that whichever limit is met first ends capture; the wording is a single bullet after
    /// a heading line, in the same layout as FilterHelp.
    /// </summary>
    public string StopHelp => _currentLanguage switch
    {
        Language.TraditionalChinese => "停止條件說明：\n• 錄製時間到或 pcap 達到最大檔案大小，任一條件先達到就會停止。",
        Language.SimplifiedChinese => "停止条件说明：\n• 录制时间到或 pcap 达到最大文件大小，任一条件先达到就会停止。",
        _ => "Stop condition:\n• Capture stops when either the duration is reached or the pcap reaches the max file size."
    };

    public string LabelStatus => _currentLanguage switch
    {
        Language.TraditionalChinese => "狀態",
        Language.SimplifiedChinese => "状态",
        _ => "Status"
    };

    public string LabelElapsedTime => _currentLanguage switch
    {
        Language.TraditionalChinese => "已錄製",
        Language.SimplifiedChinese => "已录制",
        _ => "Elapsed Time"
    };

    public string LabelCapturedSpeed => _currentLanguage switch
    {
        Language.TraditionalChinese => "錄製流量速度",
        Language.SimplifiedChinese => "录制流量速度",
        _ => "Captured traffic"
    };

    public string LabelAdapterSpeed => _currentLanguage switch
    {
        Language.TraditionalChinese => "網卡總流量速度",
        Language.SimplifiedChinese => "网卡总流量速度",
        _ => "Adapter traffic"
    };

    /// <summary>
    /// A combined label for two values shown together, unlike LabelPcapSize below, which names the
    /// size alone.
    /// </summary>
    public string LabelPackets => _currentLanguage switch
    {
        Language.TraditionalChinese => "封包數 / pcap 容量",
        Language.SimplifiedChinese => "数据包数 / pcap 容量",
        _ => "Packets / PCAP size"
    };

    public string LabelPcapSize => _currentLanguage switch
    {
        Language.TraditionalChinese => "pcap 大小",
        Language.SimplifiedChinese => "pcap 大小",
        _ => "pcap Size"
    };

    public string LabelStopReason => _currentLanguage switch
    {
        Language.TraditionalChinese => "停止原因",
        Language.SimplifiedChinese => "停止原因",
        _ => "Stop Reason"
    };

    public string LabelOutputFile => _currentLanguage switch
    {
        Language.TraditionalChinese => "輸出檔案",
        Language.SimplifiedChinese => "输出文件",
        _ => "Output File"
    };

    public string LabelLog => _currentLanguage switch
    {
        Language.TraditionalChinese => "Log 記錄",
        Language.SimplifiedChinese => "Log 记录",
        _ => "Log Messages"
    };

    public string BtnStart => _currentLanguage switch
    {
        Language.TraditionalChinese => "開始錄製",
        Language.SimplifiedChinese => "开始录制",
        _ => "Start Capture"
    };

    public string BtnStop => _currentLanguage switch
    {
        Language.TraditionalChinese => "停止錄製",
        Language.SimplifiedChinese => "停止录制",
        _ => "Stop Capture"
    };

    public string BtnOpenFolder => _currentLanguage switch
    {
        Language.TraditionalChinese => "開啟 pcap 資料夾",
        Language.SimplifiedChinese => "打开 pcap 文件夹",
        _ => "Open PCAP Folder"
    };

    public string BtnDelete => _currentLanguage switch
    {
        Language.TraditionalChinese => "刪除 pcap",
        Language.SimplifiedChinese => "删除 pcap",
        _ => "Delete PCAP"
    };

    /// <summary>
    /// Status words form a set (idle, starting, capturing, stopped, error); each state needs its
    /// own property so every status shown can switch language.
    /// </summary>
    public string StatusWait => _currentLanguage switch
    {
        Language.TraditionalChinese => "待命",
        Language.SimplifiedChinese => "待命",
        _ => "Idle"
    };

    public string StatusStarting => _currentLanguage switch
    {
        Language.TraditionalChinese => "啟動中",
        Language.SimplifiedChinese => "启动中",
        _ => "Starting"
    };

    public string StatusCapturing => _currentLanguage switch
    {
        Language.TraditionalChinese => "錄製中",
        Language.SimplifiedChinese => "录制中",
        _ => "Capturing"
    };

    public string StatusStopped => _currentLanguage switch
    {
        Language.TraditionalChinese => "已停止",
        Language.SimplifiedChinese => "已停止",
        _ => "Stopped"
    };

    public string StatusError => _currentLanguage switch
    {
        Language.TraditionalChinese => "錯誤",
        Language.SimplifiedChinese => "错误",
        _ => "Error"
    };

    /// <summary>
    /// Confirmation text for removing only the most recent capture; MsgDeleteAllConfirm below
    /// covers the whole output folder.
    /// </summary>
    public string MsgDeleteLastConfirm => _currentLanguage switch
    {
        Language.TraditionalChinese => "確定要刪除最近一次錄製的 PCAP 檔案嗎？",
        Language.SimplifiedChinese => "确定要删除最近一次录制的 PCAP 文件吗？",
        _ => "Are you sure you want to delete the last captured PCAP file?"
    };

    public string MsgDeleteAllConfirm => _currentLanguage switch
    {
        Language.TraditionalChinese => "確定要刪除目前輸出資料夾內所有的 PCAP 檔案嗎？",
        Language.SimplifiedChinese => "确定要删除当前输出文件夹内所有的 PCAP 文件吗？",
        _ => "Are you sure you want to delete all PCAP files in the current folder?"
    };

    public string TitleConfirm => _currentLanguage switch
    {
        Language.TraditionalChinese => "確認",
        Language.SimplifiedChinese => "确认",
        _ => "Confirm"
    };

    public string TitleWarning => _currentLanguage switch
    {
        Language.TraditionalChinese => "警告",
        Language.SimplifiedChinese => "警告",
        _ => "Warning"
    };

    public string MsgNoAdapter => _currentLanguage switch
    {
        Language.TraditionalChinese => "所選網卡沒有可用的 ifIndex，無法進行錄製。",
        Language.SimplifiedChinese => "所选网卡没有可用的 ifIndex，无法进行录制。",
        _ => "The selected adapter does not have a valid ifIndex. Capture cannot start."
    };

    public string MsgDirCreateError => _currentLanguage switch
    {
        Language.TraditionalChinese => "無法建立輸出資料夾，請檢查路徑或權限。",
        Language.SimplifiedChinese => "无法建立输出文件夹，请检查路径或权限。",
        _ => "Failed to create output directory. Please check the path and permissions."
    };

    /// <summary>
    /// Success and failure messages are kept apart; the failure text ends in a colon with no
    /// newline, so whatever is shown after it follows on the same line.
    /// </summary>
    public string MsgDeleteSuccess => _currentLanguage switch
    {
        Language.TraditionalChinese => "檔案刪除成功。",
        Language.SimplifiedChinese => "文件删除成功。",
        _ => "File deleted successfully."
    };

    public string MsgDeleteFail => _currentLanguage switch
    {
        Language.TraditionalChinese => "部分檔案刪除失敗：",
        Language.SimplifiedChinese => "部分文件删除失败：",
        _ => "Failed to delete some files:"
    };

    /// <summary>
    /// Menu captions are read like any other property, so menus also relabel when CurrentLanguage
    /// changes.
    /// </summary>
    public string MenuLanguage => _currentLanguage switch
    {
        Language.TraditionalChinese => "語言切換",
        Language.SimplifiedChinese => "语言切换",
        _ => "Language"
    };

    public string MenuLicense => _currentLanguage switch
    {
        Language.TraditionalChinese => "授權",
        Language.SimplifiedChinese => "授权",
        _ => "License"
    };

    public string MenuLicenseStatus => _currentLanguage switch
    {
        Language.TraditionalChinese => "授權狀態",
        Language.SimplifiedChinese => "授权状态",
        _ => "License Status"
    };

    public string MenuLicenseInput => _currentLanguage switch
    {
        Language.TraditionalChinese => "輸入授權金鑰...",
        Language.SimplifiedChinese => "输入授权金钥...",
        _ => "Enter License Key..."
    };

    public string MenuHelp => _currentLanguage switch
    {
        Language.TraditionalChinese => "幫助",
        Language.SimplifiedChinese => "帮助",
        _ => "Help"
    };

    public string MenuBuyLicense => _currentLanguage switch
    {
        Language.TraditionalChinese => "購買授權...",
        Language.SimplifiedChinese => "购买授权...",
        _ => "Buy License..."
    };

    public string MenuContactSupport => _currentLanguage switch
    {
        Language.TraditionalChinese => "聯絡開發團隊 (Bug回報及授權取回)...",
        Language.SimplifiedChinese => "联络开发团队 (Bug回报及授权取回)...",
        _ => "Contact Support (Bug Report & License Recovery)..."
    };

    public string MenuAbout => _currentLanguage switch
    {
        Language.TraditionalChinese => "關於...",
        Language.SimplifiedChinese => "关于...",
        _ => "About..."
    };

    /// <summary>
    /// The name and version lines are the same in all three arms; only the words around them are
    /// translated.
    /// </summary>
    public string MsgAbout => _currentLanguage switch
    {
        Language.TraditionalChinese => "關於 Nexus Packet Sniffer\n\n版本：1.0 (2026.05.27)\n版權所有 © 2026 範例工作室 Example Studio 保留所有權利。",
        Language.SimplifiedChinese => "关于 Nexus Packet Sniffer\n\n版本：1.0 (2026.05.27)\n版权所有 © 2026 範例工作室 Example Studio 保留所有权利。",
        _ => "About Nexus Packet Sniffer\n\nVersion: 1.0 (2026.05.27)\nCopyright © 2026 範例工作室 Example Studio. All rights reserved."
    };

    public string TitleLicenseWindow => _currentLanguage switch
    {
        Language.TraditionalChinese => "輸入授權金鑰",
        Language.SimplifiedChinese => "输入授权金钥",
        _ => "Enter License Key"
    };

    public string LabelLicenseName => _currentLanguage switch
    {
        Language.TraditionalChinese => "姓名 / 組織 (Name):",
        Language.SimplifiedChinese => "姓名 / 组织 (Name):",
        _ => "Name / Organization (Name):"
    };

    public string LabelLicenseEmail => _currentLanguage switch
    {
        Language.TraditionalChinese => "電子郵件 (Email):",
        Language.SimplifiedChinese => "电子邮件 (Email):",
        _ => "Email Address (Email):"
    };

    /// <summary>
    /// The English arm repeats "License Key" in parentheses to follow the pattern of the Chinese
    /// arms, which pair a translated label with the English term.
    /// </summary>
    public string LabelLicenseKey => _currentLanguage switch
    {
        Language.TraditionalChinese => "授權金鑰 (License Key):",
        Language.SimplifiedChinese => "授权金钥 (License Key):",
        _ => "License Key (License Key):"
    };

    public string BtnValidateLicense => _currentLanguage switch
    {
        Language.TraditionalChinese => "驗證並解鎖",
        Language.SimplifiedChinese => "验证并解锁",
        _ => "Validate & Unlock"
    };

    public string BtnCancel => _currentLanguage switch
    {
        Language.TraditionalChinese => "取消",
        Language.SimplifiedChinese => "取消",
        _ => "Cancel"
    };

    public string MsgLicenseInvalid => _currentLanguage switch
    {
        Language.TraditionalChinese => "授權資訊無效，請確認輸入是否正確。",
        Language.SimplifiedChinese => "授权信息无效，请确认输入是否正确。",
        _ => "Invalid license information. Please check your inputs."
    };

    public string MsgLicenseBlacklisted => _currentLanguage switch
    {
        Language.TraditionalChinese => "此授權已被列入黑名單（已註銷），為無效授權碼！",
        Language.SimplifiedChinese => "此授权已被列入黑名单（已注销），为无效授权码！",
        _ => "This license has been blacklisted (revoked) and is invalid!"
    };

    public string MsgLicenseSuccess => _currentLanguage switch
    {
        Language.TraditionalChinese => "授權解鎖成功！感謝您的支持。",
        Language.SimplifiedChinese => "授权解锁成功！感谢您的支持。",
        _ => "License unlocked successfully! Thank you for your support."
    };

    /// <summary>
    /// The limits in parentheses are only text; each language arm spells them out separately, so
    /// all three must be edited together.
    /// </summary>
    public string MsgTrialLimitReached => _currentLanguage switch
    {
        Language.TraditionalChinese => "試用限制已達 (5分鐘 / 50,000封包 / 10MB檔案)",
        Language.SimplifiedChinese => "试用限制已达 (5分钟 / 50,000数据包 / 10MB文件)",
        _ => "Trial limit reached (5 min / 50k packets / 10MB size)"
    };

    public string AllAdapters => _currentLanguage switch
    {
        Language.TraditionalChinese => "全部網卡",
        Language.SimplifiedChinese => "全部网卡",
        _ => "All adapters"
    };

    /// <summary>
    /// A variant of AllAdapters with a waiting note, kept as a separate property instead of
    /// building it from two strings.
    /// </summary>
    public string AllAdaptersWaiting => _currentLanguage switch
    {
        Language.TraditionalChinese => "全部網卡 (等待流量...)",
        Language.SimplifiedChinese => "全部网卡 (等待流量...)",
        _ => "All adapters (waiting for traffic...)"
    };

    /// <summary>
    /// Ends with a newline, so anything appended after this prefix starts on its own line.
    /// </summary>
    public string ActiveAdaptersPrefix => _currentLanguage switch
    {
        Language.TraditionalChinese => "已偵測流量網卡與速度：\n",
        Language.SimplifiedChinese => "已检测流量网卡与速度：\n",
        _ => "Detected traffic adapters and speed:\n"
    };

    public string AdapterUnavailable => _currentLanguage switch
    {
        Language.TraditionalChinese => "無法讀取",
        Language.SimplifiedChinese => "无法读取",
        _ => "Unavailable"
    };

    /// <summary>
    /// These prefixes end with ": " so a value can be appended straight after them with no extra
    /// separator.
    /// </summary>
    public string CapturedTrafficPrefix => _currentLanguage switch
    {
        Language.TraditionalChinese => "錄製: ",
        Language.SimplifiedChinese => "录制: ",
        _ => "Captured: "
    };

    public string OverallTrafficPrefix => _currentLanguage switch
    {
        Language.TraditionalChinese => "總: ",
        Language.SimplifiedChinese => "总: ",
        _ => "Overall: "
    };

    /// <summary>
    /// Same pattern as the traffic prefixes: a label and a trailing space, meant to have a message
    /// appended.
    /// </summary>
    public string ErrorPrefix => _currentLanguage switch
    {
        Language.TraditionalChinese => "錯誤: ",
        Language.SimplifiedChinese => "错误: ",
        _ => "Error: "
    };
}

/// <summary>
/// Holds the one shared Translation that the whole program reads and that language switches change.
/// </summary>
public static class TranslationManager
{
    /// <summary>
    /// Get-only and set once in the static constructor, so every reader shares the same instance;
    /// switching language changes its property rather than replacing it.
    /// </summary>
    public static Translation Current { get; }

    /// <summary>
    /// The runtime runs this once, before the first use of Current, so the system culture is read
    /// only at that moment and later culture changes are not picked up.
    /// </summary>
    static TranslationManager()
    {
        // Detect system UI culture
        var cultureName = System.Globalization.CultureInfo.CurrentUICulture.Name;
        
        // Any culture not starting with "zh", for example "en-US" or "ja-JP", stays on English.
        Language systemLang = Language.English;
        // The prefix test ignores case, so "zh-CN" and "ZH-cn" are treated alike.
        if (cultureName.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase))
        {
            // Each test looks for the text anywhere in the name, ignoring case. Examples: "zh-CN"
            // contains "CN", so it is Simplified; "zh-Hans-HK" contains "Hans", so it is
            // Simplified; "zh-SG" contains "SG", so it is Simplified.
            if (cultureName.IndexOf("CN", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                cultureName.IndexOf("SG", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                cultureName.IndexOf("MY", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                cultureName.IndexOf("Hans", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                systemLang = Language.SimplifiedChinese;
            }
            else
            {
                // A Chinese culture with none of those markers, for example "zh-TW", "zh-HK" or
                // "zh-Hant-TW", falls through to Traditional.
                systemLang = Language.TraditionalChinese;
            }
        }

        // When English is detected, the setter finds the value unchanged and raises nothing; no
        // handlers could be attached yet either way.
        Current = new Translation
        {
            CurrentLanguage = systemLang
        };
    }
}
