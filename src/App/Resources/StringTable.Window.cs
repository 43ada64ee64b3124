/*
 * Returns fixed texts for the main window from static methods that each hold one expression and no
 * state, so calls can come in any order and always give the same string. The groups hold state
 * file names, region codes paired with Chinese country names, Chinese interface texts, pieces that
 * are joined with numbers or other words, and English log lines. Some values appear under more
 * than one name, such as the em dash in CachedString296, CachedString336 and GetString396. Editing
 * one of these leaves its twins unchanged.
 */
namespace App.Resources;

/// <summary>
/// Texts of the WPF program's main window. The state file names sit in the same folder as the
/// App.Pipes files, the region codes are the ones ServerNameResolver gives, and the log lines
/// are English like Logger's own.
/// </summary>
internal static partial class StringTable
{
    // State under LocalApplicationData\Dornefen, which is also the message box title.
    internal static string CachedString22() => "Dornefen";
    /// <summary>
    /// These are bare file names with no folder part, like ActivationStore's activation-code.txt
    /// and DeviceIdentity's device-id.txt. Renaming one points to a different file, and a file
    /// already written under the old name keeps that name.
    /// </summary>
    internal static string CachedString263() => "preferred-server.txt";
    internal static string CachedString312() => "vpn-intent.txt";
    internal static string CachedString313() => "update-policy.txt";
    internal static string CachedString350() => "disclosure.txt";
    internal static string CachedString351() => "startup-status.txt";
    internal static string GetString387() => "dns-preference.txt";
    internal static string GetString388() => "region.txt";
    internal static string GetString389() => "dns-active.txt";
    /// <summary>
    /// CachedString226 is the odd one in this group: .lnk is the Windows shortcut extension, so it
    /// names a shortcut and not a text state file.
    /// </summary>
    internal static string CachedString226() => "Dornefen.lnk";

    // Region codes and their country names.
    internal static string CachedString56() => "US";
    /// <summary>
    /// Each code method is followed by its country name. The numbers in the method names do not run
    /// in order, so a pair is found by position and not by number. The list has 35 pairs.
    /// </summary>
    internal static string CachedString352() => "美国";
    internal static string CachedString49() => "CN";
    internal static string CachedString353() => "中国";
    internal static string CachedString53() => "JP";
    internal static string CachedString354() => "日本";
    internal static string CachedString74() => "SG";
    internal static string CachedString355() => "新加坡";
    internal static string CachedString42() => "DE";
    internal static string CachedString356() => "德国";
    internal static string CachedString67() => "GB";
    internal static string CachedString357() => "英国";
    internal static string CachedString33() => "AU";
    internal static string CachedString358() => "澳大利亚";
    internal static string CachedString61() => "FR";
    internal static string CachedString359() => "法国";
    internal static string CachedString87() => "CZ";
    internal static string CachedString360() => "捷克";
    internal static string CachedString84() => "IT";
    internal static string CachedString361() => "意大利";
    internal static string CachedString90() => "IL";
    internal static string CachedString362() => "以色列";
    internal static string CachedString93() => "PT";
    internal static string CachedString363() => "葡萄牙";
    internal static string CachedString99() => "BR";
    internal static string CachedString364() => "巴西";
    internal static string CachedString96() => "ID";
    internal static string CachedString365() => "印度尼西亚";
    internal static string CachedString102() => "CA";
    internal static string CachedString366() => "加拿大";
    internal static string CachedString105() => "NZ";
    internal static string CachedString367() => "新西兰";
    /// <summary>
    /// EU is the one code in the list that names a union and not a single country. Like every other
    /// code here, it is two uppercase letters.
    /// </summary>
    internal static string CachedString108() => "EU";
    internal static string CachedString368() => "欧盟";
    internal static string CachedString111() => "AT";
    internal static string CachedString369() => "奥地利";
    internal static string CachedString114() => "SE";
    internal static string CachedString370() => "瑞典";
    internal static string CachedString71() => "ES";
    internal static string CachedString371() => "西班牙";
    internal static string CachedString80() => "PL";
    internal static string CachedString372() => "波兰";
    internal static string CachedString77() => "SK";
    internal static string CachedString373() => "斯洛伐克";
    internal static string CachedString125() => "MY";
    internal static string CachedString374() => "马来西亚";
    internal static string CachedString64() => "SA";
    internal static string CachedString375() => "沙特阿拉伯";
    /// <summary>
    /// From AE to the end of the list, the names use GetString376 to GetString386 while the codes
    /// keep CachedString names. Only the method prefix changes, not the pairing.
    /// </summary>
    internal static string CachedString134() => "AE";
    internal static string GetString376() => "阿联酋";
    internal static string CachedString128() => "NL";
    internal static string GetString377() => "荷兰";
    internal static string CachedString131() => "FI";
    internal static string GetString378() => "芬兰";
    internal static string CachedString148() => "NO";
    internal static string GetString379() => "挪威";
    internal static string CachedString118() => "CH";
    internal static string GetString380() => "瑞士";
    internal static string CachedString121() => "HK";
    internal static string GetString381() => "中国香港";
    internal static string CachedString139() => "KR";
    internal static string GetString382() => "韩国";
    internal static string CachedString142() => "TR";
    internal static string GetString383() => "土耳其";
    internal static string CachedString145() => "IN";
    internal static string GetString384() => "印度";
    internal static string CachedString154() => "KZ";
    internal static string GetString385() => "哈萨克斯坦";
    /// <summary>
    /// RU is an uppercase region code like the others. It is distinct from the lowercase value
    /// russia that CachedString68 holds for the network preference.
    /// </summary>
    internal static string CachedString151() => "RU";
    internal static string GetString386() => "俄罗斯";

    // Network region preference: the two saved values and their texts.
    internal static string CachedString315() => "international";
    /// <summary>
    /// Both saved values are lowercase words. CachedString316 shows international as the current
    /// region and CachedString317 shows russia, and CachedString318 covers the state where neither
    /// has been chosen yet.
    /// </summary>
    internal static string CachedString68() => "russia";
    internal static string CachedString316() => "当前地区：国际网络";
    internal static string CachedString317() => "当前地区：俄罗斯网络";
    internal static string CachedString318() => "尚未选择网络地区";
    /// <summary>
    /// CachedString218 asks for a choice and CachedString219 explains it. The two choice texts
    /// follow with Russia first (CachedString324) and international second (CachedString325), which
    /// is the reverse of the order of the saved values above.
    /// </summary>
    internal static string CachedString218() => "请选择网络地区";
    internal static string CachedString219() => "请选择您所在的网络地区，Dornefen 会据此选择连接方式。";
    internal static string CachedString324() => "使用俄罗斯网络";
    internal static string CachedString325() => "使用国际网络";
    /// <summary>
    /// Two save failures are kept apart: CachedString326 is the general one and CachedString327
    /// names missing permission. The code commit (GetString635 and GetString636) and the disclosure
    /// (CachedString224 and CachedString225) use the same split.
    /// </summary>
    internal static string CachedString326() => "无法保存地区选择。";
    internal static string CachedString327() => "没有权限保存地区选择。";
    /// <summary>
    /// CachedString321, like CachedString323 below, asks the user to disconnect first, so its
    /// wording ties the change to a moment when no connection is up.
    /// </summary>
    internal static string CachedString321() => "请先断开连接，再更改网络地区。";

    // Activation code entry: an 11-character code shown as A-BCD-EF-GH-IJ-K.
    internal static string CachedString208() => "^[A-Za-z0-9]-[A-Za-z0-9]{3}-[A-Za-z0-9]{2}-[A-Za-z0-9]{2}-[A-Za-z0-9]{2}-[A-Za-z0-9]$";
    /// <summary>
    /// For example, A-BCD-EF-GH-IJ-K matches CachedString208. Removing every CachedString209 hyphen
    /// leaves ABCDEFGHIJK, which is 11 characters and passes CachedString210. CachedString208
    /// accepts lowercase letters but CachedString210 does not, so the stripped form of
    /// a-bcd-ef-gh-ij-k passes only once it is upper-cased.
    /// </summary>
    internal static string CachedString209() => "-";
    internal static string CachedString210() => "^[A-Z0-9]{11}$";
    /// <summary>
    /// CachedString211 begins a phrase about a position in the activation code and ends in a space,
    /// so a number can follow it.
    /// </summary>
    internal static string CachedString211() => "激活码第 ";
    /// <summary>
    /// Background and BorderBrush are WPF dependency property names. PART_ContentHost is the named
    /// part of the standard WPF TextBox template that hosts the text.
    /// </summary>
    internal static string CachedString212() => "Background";
    internal static string CachedString213() => "PART_ContentHost";
    internal static string CachedString214() => "BorderBrush";
    /// <summary>
    /// CachedString215 shows users a limit of 32 characters, which is also the upper bound in
    /// LocalizedText.Fm.
    /// </summary>
    internal static string CachedString215() => "激活码最多 32 个字符。";
    internal static string CachedString216() => "无法读取剪贴板。";
    internal static string CachedString323() => "请先断开连接，再输入激活码。";
    internal static string GetString729() => "激活码格式不正确。";
    internal static string GetString730() => "正在验证…";
    internal static string GetString731() => "正在验证激活码…";
    internal static string GetString732() => "激活失败，请重试。";

    // Commit of a validated code.
    internal static string CachedString220() => "正在激活…";
    internal static string CachedString221() => "激活未完成";
    internal static string GetString632() => "正在将激活码绑定到此设备…";
    internal static string GetString633() => "正在读取订阅…";
    internal static string GetString634() => "无法读取订阅：";
    internal static string GetString635() => "无法保存激活码。";
    internal static string GetString636() => "没有权限保存激活码。";
    /// <summary>
    /// GetString637 has the same text as GetString732, one in the commit group and one in the entry
    /// group, so editing one does not change the other.
    /// </summary>
    internal static string GetString637() => "激活失败，请重试。";

    // Privacy disclosure.
    internal static string CachedString217() => "accepted:3";
    internal static string CachedString222() => "https://dornefen.example/privacy";
    internal static string CachedString223() => "无法打开隐私说明。";
    internal static string CachedString224() => "无法保存您的确认，请重试。";
    internal static string CachedString225() => "没有权限保存您的确认。";

    // Home view, connection clock and mascot.
    internal static string CachedString246() => "00";
    /// <summary>
    /// CachedString249 is the clock at rest. CachedString246 (two zeros) and CachedString247 (a
    /// colon) are the pieces of that hours, minutes and seconds shape.
    /// </summary>
    internal static string CachedString247() => ":";
    internal static string CachedString249() => "00:00:00";
    /// <summary>
    /// The four lowercase state words connected, idle, connecting and offline sit next to two pack
    /// URI folder prefixes, one for Flags and one for Panther images. CachedString257 is the only
    /// file suffix in this group.
    /// </summary>
    internal static string CachedString248() => "connected";
    internal static string CachedString258() => "idle";
    internal static string CachedString259() => "connecting";
    internal static string CachedString260() => "offline";
    /// <summary>
    /// Read as the folder prefix, then a region code such as DE from the list above, then the
    /// CachedString257 suffix, this names one flag image.
    /// </summary>
    internal static string CachedString256() => "pack://application:,,,/Assets/Flags/";
    internal static string CachedString257() => ".png";
    internal static string CachedString261() => "pack://application:,,,/Assets/Panther/";
    /// <summary>
    /// CachedString269 to CachedString272 are short status words and CachedString302 to
    /// CachedString306 are the longer lines. CachedString307 (connect), CachedString308 (cancel)
    /// and CachedString274 (disconnect) are action texts.
    /// </summary>
    internal static string CachedString269() => "未连接";
    internal static string CachedString270() => "已连接";
    internal static string CachedString271() => "正在连接…";
    internal static string CachedString272() => "正在断开…";
    internal static string CachedString302() => "正在连接";
    internal static string CachedString303() => "请选择服务器";
    internal static string CachedString304() => "点击连接以保护网络";
    internal static string CachedString305() => "正在建立安全连接…";
    internal static string CachedString306() => "网络已受保护";
    internal static string CachedString307() => "连接";
    internal static string CachedString308() => "取消";
    internal static string CachedString274() => "断开连接";

    // DNS preference.
    internal static string CachedString7() => "1.1.1.1";
    /// <summary>
    /// CachedString7 is a public IPv4 address, the kind GetString727 asks for when a typed address
    /// is refused. CachedString250 and CachedString251 say the DNS choice takes effect and is
    /// checked only after connecting. CachedString252 ends with a colon so that the working address
    /// can follow.
    /// </summary>
    internal static string CachedString250() => "连接后生效";
    internal static string CachedString251() => "连接后将验证 DNS";
    internal static string CachedString252() => "DNS 已生效：";
    internal static string CachedString253() => "自定义 DNS 没有响应";
    internal static string CachedString254() => "未启用自定义 DNS";
    internal static string CachedString255() => "正在切换 DNS…";
    /// <summary>
    /// CachedString334 reports a damaged DNS setting and CachedString335 a failed read.
    /// GetString691 and GetString728 cover failures to clear and to save.
    /// </summary>
    internal static string CachedString334() => "DNS 设置已损坏。";
    internal static string CachedString335() => "无法读取 DNS 设置。";
    internal static string GetString691() => "无法清除 DNS 设置。";
    internal static string GetString727() => "DNS 地址无效，请输入一个公共 IPv4 地址。";
    internal static string GetString728() => "无法保存 DNS 设置。";

    // Tray menu.
    internal static string CachedString264() => "打开 Dornefen";
    /// <summary>
    /// Several tray texts repeat window texts under other names: CachedString273 and
    /// CachedString307 are the same word, as are CachedString267 and CachedString288. Each copy can
    /// be changed on its own.
    /// </summary>
    internal static string CachedString265() => "正在下载更新…";
    internal static string CachedString266() => "需要更新后才能继续使用";
    internal static string CachedString267() => "检查更新";
    internal static string CachedString268() => "退出";
    internal static string CachedString273() => "连接";
    internal static string CachedString275() => "取消连接";
    /// <summary>
    /// CachedString276 ends with a colon so that a region can follow. CachedString278 is a comma
    /// and space that fit between items, so the regions DE and FR would read DE, FR.
    /// </summary>
    internal static string CachedString276() => "地区：";
    internal static string CachedString277() => "选择地区";
    internal static string CachedString278() => ", ";
    internal static string CachedString279() => "暂无可用地区";
    internal static string CachedString280() => "刷新服务器列表";
    internal static string CachedString281() => "主页";
    internal static string CachedString282() => "设置";
    internal static string CachedString283() => "输入激活码";
    internal static string CachedString284() => "检查服务状态";
    internal static string CachedString285() => "网络地区";
    internal static string CachedString286() => "登录时自动连接";
    internal static string CachedString287() => "粘贴激活码";
    internal static string CachedString288() => "检查更新";
    internal static string CachedString289() => "帮助";
    internal static string CachedString290() => "访问官网";
    internal static string CachedString291() => "隐私说明";
    internal static string CachedString292() => "刷新";
    /// <summary>
    /// The version 1.0.27 appears in CachedString293, GetString616, CachedString314 and
    /// LocalizedText.cL. A version change has to touch all four for them to stay alike.
    /// </summary>
    internal static string CachedString293() => "Dornefen 1.0.27";
    internal static string GetString616() => "Dornefen 1.0.27 (Stable 26M120)";
    /// <summary>
    /// These are one ampersand and two. In Windows menu text a single &amp; marks the next letter
    /// as an access key, and a doubled &amp;&amp; shows one literal ampersand, so A&amp;B written
    /// as A&amp;&amp;B displays as A&amp;B.
    /// </summary>
    internal static string GetString390() => "&";
    internal static string GetString391() => "&&";
    internal static string GetString393() => " ";
    internal static string GetString394() => "\n";

    // Other VPNs: process names and adapter words.
    internal static string CachedString294() => "openvpn";
    /// <summary>
    /// All four words in this group are lowercase: the process names openvpn and wireguard and the
    /// adapter words tun and tap.
    /// </summary>
    internal static string CachedString295() => "wireguard";
    internal static string GetString614() => "tun";
    internal static string GetString615() => "tap";
    /// <summary>
    /// zh-CN is a culture name that matches the Chinese texts of this window, although it is placed
    /// in this group.
    /// </summary>
    internal static string CachedString234() => "zh-CN";

    // Updates.
    internal static string CachedString296() => "—";
    /// <summary>
    /// CachedString297 and CachedString299 go with an optional update, and CachedString298 and
    /// CachedString300 with a required one. CachedString309 is a command-line switch in the
    /// double-dash form.
    /// </summary>
    internal static string CachedString297() => "发现新版本";
    internal static string CachedString298() => "需要更新";
    internal static string CachedString299() => "新版本已发布，可以现在安装。";
    internal static string CachedString300() => "此版本已停止服务，请安装更新后继续使用。";
    internal static string CachedString301() => "无法保存更新状态，请检查磁盘权限。";
    internal static string CachedString309() => "--upgraded";
    /// <summary>
    /// Read as .NET numeric formats, GetString397 gives one decimal and GetString401 a whole
    /// number. So 3.46 becomes 3.5 before GetString398, and 42.7 seconds left becomes 剩余 43 秒.
    /// Minutes use GetString403 in place of GetString402.
    /// </summary>
    internal static string GetString395() => "%";
    internal static string GetString396() => "—";
    internal static string GetString397() => "0.0";
    internal static string GetString398() => " MB/s";
    internal static string GetString399() => "正在校验…";
    internal static string GetString400() => "剩余 ";
    internal static string GetString401() => "0";
    internal static string GetString402() => " 秒";
    internal static string GetString403() => " 分钟";
    internal static string GetString618() => "当前已是最新版本。";
    internal static string GetString619() => "更新";
    internal static string GetString620() => "检查更新失败，请稍后再试。";

    // Settings: subscription, devices, auto-start, service, links.
    internal static string CachedString314() => "版本 1.0.27 (Stable 26M120)";
    /// <summary>
    /// CachedString319 and CachedString320 are the words for on and off. CachedString322 reports
    /// that the login auto-connect setting could not be changed.
    /// </summary>
    internal static string CachedString319() => "开启";
    internal static string CachedString320() => "关闭";
    internal static string CachedString322() => "无法更改登录时自动连接。";
    internal static string CachedString328() => "未激活";
    internal static string CachedString329() => "请输入激活码以获取 VPN授权";
    /// <summary>
    /// For example, a plan with a limit of 5 devices reads as CachedString330, then a date in
    /// CachedString331's form (four-digit year, two-digit month and day, joined by hyphens), then
    /// CachedString332, 5 and CachedString333.
    /// </summary>
    internal static string CachedString330() => "有效期至 ";
    internal static string CachedString331() => "yyyy-MM-dd";
    internal static string CachedString332() => " · 最多 ";
    internal static string CachedString333() => " 台设备";
    internal static string CachedString336() => "—";
    /// <summary>
    /// CachedString337 and CachedString338 fit a count against the limit, such as 设备上限 2 / 5.
    /// CachedString339 covers an empty device list and CachedString340 an unavailable one.
    /// </summary>
    internal static string CachedString337() => "设备上限 ";
    internal static string CachedString338() => " / ";
    internal static string CachedString339() => "暂无设备";
    internal static string CachedString340() => "设备列表暂不可用";
    internal static string CachedString341() => "设备";
    /// <summary>
    /// CachedString342 and CachedString343 mark a device as unused or in use. CachedString341 is
    /// the plain word for device.
    /// </summary>
    internal static string CachedString342() => "未使用";
    internal static string CachedString343() => "使用中";
    internal static string CachedString344() => "服务不可用";
    internal static string CachedString345() => "服务正常";
    internal static string CachedString346() => "如需帮助，请发送邮件至 support@dornefen.example。";
    internal static string CachedString347() => "帮助";
    internal static string CachedString348() => "https://dornefen.example";
    /// <summary>
    /// GetString621 is the v1 health path on the host that CatalogClient.BaseAddress names by
    /// default, the same host its comment says PingApiAsync pings.
    /// </summary>
    internal static string GetString621() => "https://api.dornefen.example/v1/health";
    internal static string GetString723() => "正在刷新…";
    internal static string GetString724() => "无法刷新设备信息";
    internal static string GetString725() => "服务器没有返回设备列表";
    /// <summary>
    /// GetString726 names the network or VPN, like LocalizedText.Fk and FL.
    /// </summary>
    internal static string GetString726() => "无法连接授权服务器，请检查网络或 VPN。";
    internal static string GetString733() => "收起";

    // Connecting: stage names, then messages and the four phrases that drop the wish to connect.
    internal static string GetString643() => "init";
    /// <summary>
    /// The six stage words run init, profile, catalog, session, xray, verify. GetString669,
    /// GetString671, GetString674 and GetString681 end in "at " so that a stage word completes
    /// them, as in Start timed out at session.
    /// </summary>
    internal static string GetString645() => "profile";
    internal static string GetString650() => "catalog";
    internal static string GetString655() => "session";
    internal static string GetString660() => "xray";
    internal static string GetString667() => "verify";
    /// <summary>
    /// GetString646 to GetString649 each name a missing precondition: a valid licence, a chosen
    /// server, a chosen network region and a saved code.
    /// </summary>
    internal static string GetString646() => "VPN授权无效或已过期，请重新激活。";
    internal static string GetString647() => "请先选择服务器。";
    internal static string GetString648() => "请先选择网络地区。";
    internal static string GetString649() => "未找到授权码，请先激活。";
    internal static string GetString653() => "所选服务器暂不可用，请选择其他服务器。";
    internal static string GetString665() => "自定义 DNS 没有响应，请检查 DNS 设置。";
    internal static string GetString673() => "连接超时，请稍后再试。";
    internal static string GetString676() => "VPN授权";
    internal static string GetString677() => "授权码";
    internal static string GetString678() => "设备兑换额度";
    internal static string GetString679() => "已达上限";
    internal static string GetString686() => "连接失败，请稍后再试。";
    internal static string GetString689() => "，将自动重试。";
    internal static string GetString690() => "Dornefen";
    internal static string GetString675() => ": ";
    internal static string GetString682() => ": ";
    /// <summary>
    /// GetString683 and the X8 format in GetString684 write an error code as eight uppercase hex
    /// digits, so 255 becomes HRESULT=0x000000FF after the leading space.
    /// </summary>
    internal static string GetString683() => " HRESULT=0x";
    internal static string GetString684() => "X8";

    // Regions list.
    internal static string GetString522() => "id";
    /// <summary>
    /// GetString522 and GetString708 to GetString710 are catalog item keys.
    /// CatalogClient.ValidateAsync returns the document whose root GetString707 says must be an
    /// array, and its elements can carry id, name, display_name and location.
    /// </summary>
    internal static string GetString705() => "正在加载服务器…";
    internal static string GetString706() => "请先激活";
    internal static string GetString707() => "The catalog is not an array.";
    internal static string GetString708() => "name";
    internal static string GetString709() => "display_name";
    internal static string GetString710() => "location";
    internal static string GetString711() => "暂无可用服务器";
    internal static string GetString712() => "无法加载服务器列表";
    /// <summary>
    /// GetString719 asks the user to enter the code again once the licence has lapsed, while
    /// GetString706 asks for a first activation.
    /// </summary>
    internal static string GetString719() => "授权已失效，请重新输入激活码。";

    // Startup status lines.
    internal static string GetString638() => "VPN授权无效或已过期";
    /// <summary>
    /// These lines tell why an automatic start stopped or what it is doing. GetString641 says the
    /// code has changed and auto-connect is skipped.
    /// </summary>
    internal static string GetString639() => "未确认隐私说明或未选择网络地区";
    internal static string GetString640() => "没有可用的服务器";
    internal static string GetString641() => "授权码已更改，跳过自动连接";
    internal static string GetString642() => "正在自动连接";
    internal static string GetString670() => "连接已取消";
    internal static string GetString672() => "连接超时";
    internal static string GetString680() => "连接失败：";
    internal static string GetString685() => "连接失败";
    internal static string GetString688() => "已自动连接";
    internal static string GetString713() => "登录后启动";
    internal static string GetString714() => "窗口已隐藏到托盘";
    internal static string GetString715() => "正在加载服务器和订阅";
    internal static string GetString716() => "正在检查激活码";
    internal static string GetString717() => "尚未激活";
    internal static string GetString718() => "订阅检查超时";
    internal static string GetString720() => "尚未确认隐私说明";
    internal static string GetString721() => "尚未选择网络地区";

    // Log lines.
    internal static string CachedString262() => "Preferred server not saved: ";
    internal static string CachedString310() => "VPN wanted at start: ";
    internal static string CachedString311() => "Connect intent not saved: ";
    internal static string GetString404() => "A tunnel part stopped while connected.";
    internal static string GetString405() => "Connection reset after failed checks.";
    internal static string GetString617() => "DNS change failed: ";
    internal static string GetString644() => "Starting VPN.";
    internal static string GetString651() => "Checking server ";
    internal static string GetString652() => "Server not in catalog: ";
    internal static string GetString654() => "Server available: ";
    /// <summary>
    /// The log lines end with a space or a colon and space where a value follows. For example,
    /// GetString656, server 42, GetString657 and DE read Opening session on server 42 for region
    /// DE, the same serverId and region that OpenVpnSessionAsync sends.
    /// </summary>
    internal static string GetString656() => "Opening session on server ";
    internal static string GetString657() => " for region ";
    internal static string GetString658() => "Session opened on server ";
    internal static string GetString659() => "Relay listening.";
    internal static string GetString661() => "Starting Xray.";
    internal static string GetString662() => "Xray ready.";
    internal static string GetString663() => "Starting tunnel.";
    internal static string GetString664() => "DNS probe failed: ";
    internal static string GetString666() => "Tunnel started.";
    internal static string GetString668() => "Connected to node ";
    internal static string GetString669() => "Start cancelled at ";
    internal static string GetString671() => "Start timed out at ";
    internal static string GetString674() => "Start refused at ";
    internal static string GetString681() => "Start failed at ";
    /// <summary>
    /// GetString687 matches CatalogClient's 426 case, where SendAsync throws ProtocolException.
    /// </summary>
    internal static string GetString687() => "The catalog no longer serves this version.";
    internal static string GetString722() => "Recovery failed: ";
    /// <summary>
    /// StringAt914 and StringAt915 form a success and failure pair, and the failure line ends in a
    /// colon and space for the reason.
    /// </summary>
    internal static string StringAt914() => "Tunnel service reachable.";
    internal static string StringAt915() => "Tunnel service check failed: ";
}
