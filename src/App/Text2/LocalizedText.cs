/*
 * Returns fixed texts for the tunnel classes from stateless one-line methods, so every call gives
 * the same string. The groups cover the parts of the import link, a hostname pattern and a hex
 * pattern, Xray process and file names, relay and service messages in Russian, the device identity
 * values, the signed licence requests with their headers, response keys and server error codes,
 * the update manifest, and the tunnel service's pipe words. Many values must stay equal to texts
 * elsewhere, such as the file and key names in DeviceIdentity and the Xray template in
 * StringTable.GetString528.
 */
namespace Text2;

/// <summary>
/// Texts of the App.Tunnel classes. The import link's scheme, host and query keys are the ones
/// ProxyProcess and XrayRunner build the Xray configuration from; the pipe words are the tunnel
/// service's; the file names match App.Pipes' state files under LocalApplicationData\Dornefen.
/// </summary>
internal static class LocalizedText
{
    // Shared
    internal static string bU() => "";
    /// <summary>
    /// l() equals StringTable.CachedString22, the state folder name under LocalApplicationData. Dd
    /// is a single line feed, and Du is the message for a link that is not one line.
    /// </summary>
    internal static string l() => "Dornefen";
    internal static string Dd() => "\n";

    // ImportedConfig: the link vless://UUID@127.0.0.1:17890?...
    internal static string DV() => "vless";
    /// <summary>
    /// Dv matches the vnext address in StringTable.GetString528. Together with port 17890, named in
    /// RdpPortUnavailable, it gives the local relay endpoint the link points at.
    /// </summary>
    internal static string Dv() => "127.0.0.1";
    /// <summary>
    /// The link values line up with the GetString528 template: encryption none, type tcp, security
    /// reality, fp chrome and spx / match its encryption, network, security, fingerprint and
    /// spiderX values. flow takes xtls-rprx-vision, while the template leaves flow empty.
    /// </summary>
    internal static string DX() => "security";
    internal static string Dx() => "flow";
    internal static string DY() => "profile";
    internal static string Dy() => "dornefen";
    internal static string DZ() => "encryption";
    internal static string Dz() => "none";
    internal static string dA() => "reality";
    internal static string da() => "type";
    internal static string dB() => "tcp";
    internal static string db() => "xtls-rprx-vision";
    internal static string dC() => "headerType";
    /// <summary>
    /// sni, pbk and sid are the Reality keys besides fp and spx. The Reality fields the template
    /// leaves empty are serverName, publicKey and shortId.
    /// </summary>
    internal static string dD() => "sni";
    internal static string dd() => "pbk";
    internal static string dE() => "sid";
    internal static string de() => "fp";
    internal static string dF() => "chrome";
    internal static string df() => "spx";
    internal static string dG() => "/";
    /// <summary>
    /// The gw keys carry gateway settings. dL, dM and dm are the messages for gateway values that
    /// are wrong, cannot be resolved, or are not allowed.
    /// </summary>
    internal static string dI() => "gw";
    internal static string dj() => "gwport";
    internal static string di() => "gwsni";
    internal static string dJ() => "gwspki";
    internal static string dK() => "assignment";
    internal static string dk() => "node";
    /// <summary>
    /// This is a lowercase hostname rule: at most 253 characters in all, with labels of 1 to 63
    /// letters, digits or hyphens and no hyphen at either end. gw1.relay matches, Gw.relay fails on
    /// the capital, a-.relay fails on the trailing hyphen, and a 64-character label fails.
    /// </summary>
    internal static string bT() => @"^(?=.{1,253}$)[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*$";
    /// <summary>
    /// bt accepts exactly 64 lowercase hex characters, the hex length of a SHA-256 digest.
    /// DeviceIdentity's 71-character check is cZ's 7 characters plus these 64.
    /// </summary>
    internal static string bt() => "^[0-9a-f]{64}$";
    /// <summary>
    /// bK and bk are single-address prefix lengths: /128 for IPv6 and /32 for IPv4.
    /// </summary>
    internal static string bK() => "/128";
    internal static string bk() => "/32";
    internal static string Du() => "Ссылка подключения должна состоять из одной строки.";
    internal static string DW() => "Ссылка подключения повреждена.";
    internal static string Dw() => "Параметр ссылки подключения повторяется.";
    internal static string dc() => "Транспорт ссылки подключения не поддерживается.";
    internal static string dg() => "Параметры Reality в ссылке подключения неверны.";
    internal static string dH() => "Открытый ключ Reality неверен.";
    internal static string dh() => "Параметры Reality заданы без защиты Reality.";
    internal static string dL() => "Параметры шлюза в ссылке подключения неверны.";
    internal static string dl() => "Ссылка подключения содержит неизвестный параметр.";
    internal static string dM() => "Адрес шлюза не удалось определить.";
    internal static string dm() => "Адрес шлюза недопустим.";

    // ProxyProcess
    internal static string DT() => "xray";
    /// <summary>
    /// DT and fN are both xray, and Dt is the executable name. fM is 64 lowercase hex characters,
    /// so it also fits bt.
    /// </summary>
    internal static string Dt() => "xray.exe";
    internal static string fM() => "c77a00eb84fb93ae044c2d771a1cabcc033b81e487253fbc35b12df6879c1e15";
    internal static string fN() => "xray";
    /// <summary>
    /// fn and fo are the start and end of a configuration file name ending in .json.
    /// </summary>
    internal static string fn() => "config-";
    internal static string fO() => "N";
    internal static string fo() => ".json";
    /// <summary>
    /// fP, fp, fQ, fq and fR repeat the loglevel, inbound tag, inbound protocol, auth mode and
    /// outbound protocol of StringTable.GetString528, so changing only one side makes them
    /// disagree.
    /// </summary>
    internal static string fP() => "warning";
    internal static string fp() => "socks-in";
    internal static string fQ() => "socks";
    internal static string fq() => "password";
    internal static string fR() => "vless";
    internal static string fr() => "D";
    /// <summary>
    /// fS and fs are the Xray command-line words run and -c, which come before a configuration file
    /// path.
    /// </summary>
    internal static string fS() => "run";
    internal static string fs() => "-c";
    /// <summary>
    /// fU ends with a colon so that a local port completes it as a loopback HTTP address.
    /// </summary>
    internal static string fU() => "http://127.0.0.1:";
    internal static string eI() => "http://detectportal.firefox.com/canonical.html";
    internal static string fl() => "Экземпляр Xray уже запущен.";
    internal static string fm() => "Установленное ядро Xray не прошло проверку целостности.";
    internal static string fT() => "Не удалось запустить процесс Xray.";
    internal static string ft() => "Процесс Xray завершился при запуске.";
    internal static string fu() => "Трафик через Xray не прошёл проверку.";
    internal static string fV() => "Не удалось запустить Xray.";

    // TunnelRelay
    internal static string BindingProtocol() => "dornefen-bind-v1";
    /// <summary>
    /// The relay messages cover an unconfirmed binding, a busy port 17890, a stopped listener, a
    /// bad offer, an oversized control message, a rejected binding and a malformed control message.
    /// </summary>
    internal static string HostNotBound() => "Шлюз ещё не подтвердил привязку устройства.";
    internal static string RdpPortUnavailable() => "Локальный порт 17890 занят.";
    internal static string RdpListenerFailed() => "Локальный приёмник соединений остановился.";
    internal static string RdpInvalidServerOffer() => "Шлюз прислал неверное предложение привязки.";
    internal static string RdpControlMessageTooLarge() => "Управляющее сообщение шлюза слишком длинное.";
    internal static string RdpBackendAuthRejected() => "Шлюз отклонил привязку устройства.";
    internal static string RdpInvalidControlMessage() => "Шлюз прислал неверное управляющее сообщение.";

    // ServiceException
    internal static string DS() => "Служба туннеля Dornefen не отвечает.";

    // DeviceIdentity (the same file and key as App.Pipes.DeviceIdentity)
    internal static string Da() => "device-id.txt";
    /// <summary>
    /// These equal DeviceIdentity's own values. If DA differed from DeviceIdentity.KeyName, the two
    /// would name different CNG keys, and DeviceIdentity creates a new key whenever its name is not
    /// found.
    /// </summary>
    internal static string cZ() => "sha256:";
    internal static string cz() => "Dornefen Device v1:";
    internal static string DA() => "Dornefen.Windows.DeviceAuth.P256.v1";

    // ActivationClient: signed payload lines, request fields and headers
    internal static string Fb() => "DORNEFEN-DEVICE-AUTH-V1";
    /// <summary>
    /// Fb and eZ head the two signed payloads, and FC, FN and ez are method-and-path lines. DF, Df,
    /// DG and Dg end in =, so device_id= followed by DeviceIdentity.DeviceId gives
    /// device_id=sha256: and 64 hex characters.
    /// </summary>
    internal static string FC() => "POST /v1/licenses/activate";
    internal static string FN() => "POST /v1/licenses/validate";
    internal static string eZ() => "DORNEFEN-LICENSE-CHECK-V1";
    internal static string ez() => "GET /v1/licenses/current";
    internal static string Fc() => "platform=windows";
    internal static string DF() => "device_id=";
    internal static string Df() => "timestamp=";
    internal static string DG() => "nonce=";
    internal static string Dg() => "key_sha256=";
    internal static string FD() => "windows";
    /// <summary>
    /// cL repeats the version text 1.0.27 from StringTable's window strings.
    /// </summary>
    internal static string cL() => "1.0.27";
    internal static string Fd() => "Windows-устройство";
    internal static string FE() => "Stable";
    /// <summary>
    /// The paths in Fe, Fn and FA equal those in FC, FN and ez (activate, validate and current), so
    /// a path change belongs in both places.
    /// </summary>
    internal static string Fe() => "https://license-server.example/v1/licenses/activate";
    internal static string Fn() => "https://license-server.example/v1/licenses/validate";
    internal static string FA() => "https://license-server.example/v1/licenses/current";
    /// <summary>
    /// Fa, ci and ck are the scheme and header names CatalogClient also sends: Bearer, X-Device-Id
    /// and X-Client-Version. cJ, cj and cK add the timestamp, nonce and signature headers.
    /// </summary>
    internal static string Fa() => "Bearer";
    internal static string ci() => "X-Device-Id";
    internal static string cJ() => "X-Timestamp";
    internal static string cj() => "X-Nonce";
    internal static string cK() => "X-Signature";
    internal static string ck() => "X-Client-Version";
    internal static string cl() => "application/json";

    // ActivationClient: response keys
    internal static string FF() => "error_code";
    /// <summary>
    /// Ff is error, the second key CatalogClient reads for a message. Fo and FJ are both
    /// expires_at.
    /// </summary>
    internal static string Ff() => "error";
    internal static string du() => "valid";
    internal static string Fo() => "expires_at";
    internal static string FP() => "access_mode";
    internal static string FG() => "access_granted";
    internal static string Fg() => "metadata_validated";
    internal static string Fh() => "plan";
    internal static string FI() => "Стандарт";
    internal static string Fi() => "device_limit";
    internal static string FJ() => "expires_at";

    // ActivationClient: messages
    internal static string FB() => "Код активации должен содержать от 5 до 64 символов.";
    internal static string ey() => "Код активации не сохранён.";
    /// <summary>
    /// FB allows 5 to 64 characters and Fm allows 7 to 32. An 11-character code fits both, but a
    /// 40-character code fits only FB.
    /// </summary>
    internal static string Fm() => "Код активации должен содержать от 7 до 32 символов.";
    internal static string FO() => "Сервер лицензий прислал неверный ответ.";
    internal static string Fp() => "Код активации недействителен или срок его действия истёк.";
    // Fk and FL name the network or VPN: the window checks the licence again only after a text that does.
    internal static string Fk() => "Сервер лицензий недоступен. Проверьте сеть или VPN.";
    internal static string FQ() => "Сервер лицензий не ответил вовремя.";
    /// <summary>
    /// Fq and Fl share one text, as do FR and FM, and each copy can be edited on its own.
    /// </summary>
    internal static string Fq() => "Ответ сервера лицензий не удалось прочитать.";
    internal static string FR() => "Не удалось подписать запрос ключом устройства.";
    internal static string Fr() => "Не удалось прочитать данные устройства.";
    internal static string FS() => "Нет доступа к данным устройства.";
    internal static string FH() => "Доступ по этой лицензии не предоставлен.";
    internal static string Fj() => "Сервер лицензий прислал неполные данные подписки.";
    internal static string FK() => "Срок действия подписки истёк.";
    internal static string FL() => "Сервер лицензий не ответил вовремя. Проверьте сеть или VPN.";
    internal static string Fl() => "Ответ сервера лицензий не удалось прочитать.";
    internal static string FM() => "Не удалось подписать запрос ключом устройства.";

    // ActivationClient: server error codes and their messages
    internal static string cM() => "license_not_found";
    /// <summary>
    /// Codes and messages alternate, except that license_not_found and invalid_license are both
    /// followed by cS. cx and cY wrap a status code, so 503 reads as cx, then 503, then a full
    /// stop.
    /// </summary>
    internal static string cm() => "invalid_license";
    internal static string cS() => "Код активации не найден.";
    internal static string cN() => "license_expired";
    internal static string cs() => "Срок действия лицензии истёк.";
    internal static string cn() => "license_revoked";
    internal static string cT() => "Лицензия отозвана.";
    internal static string cO() => "device_limit_reached";
    internal static string ct() => "Достигнут предел устройств для этой лицензии.";
    internal static string co() => "device_revoked";
    internal static string cU() => "Это устройство отключено от лицензии.";
    internal static string cP() => "invalid_signature";
    internal static string cu() => "Подпись устройства не принята.";
    internal static string cp() => "stale_timestamp";
    internal static string cV() => "Часы устройства расходятся с временем сервера.";
    internal static string cQ() => "replayed_nonce";
    internal static string cv() => "Запрос уже был отправлен. Повторите попытку.";
    internal static string cq() => "rate_limited";
    internal static string cW() => "Слишком много попыток. Повторите позже.";
    /// <summary>
    /// client_outdated pairs with cw, which asks the user to install an update.
    /// </summary>
    internal static string cR() => "client_outdated";
    internal static string cw() => "Эта версия приложения устарела. Установите обновление.";
    internal static string cr() => "maintenance";
    internal static string cX() => "Сервер лицензий на обслуживании. Повторите позже.";
    internal static string cx() => "Сервер лицензий ответил ошибкой HTTP ";
    internal static string cY() => ".";

    // UpdateService: manifest and its signature
    internal static string FV() => "https://updates.example/updates/windows/latest.json";
    /// <summary>
    /// FW to CriticalKey are the manifest keys, signature among them.
    /// </summary>
    internal static string FW() => "version_code";
    internal static string dn() => "version";
    internal static string Fw() => "download_url";
    internal static string FX() => "sha256";
    internal static string Fx() => "signature";
    internal static string CriticalKey() => "critical";
    internal static string FY() => @"^\d{1,4}\.\d{1,4}\.\d{1,4}$";
    /// <summary>
    /// Fy and FZ equal the host and the start of the path in FV.
    /// </summary>
    internal static string Fy() => "updates.example";
    internal static string FZ() => "/updates/windows/";
    /// <summary>
    /// fA heads the signed manifest text. fa, fB, fb, fC and CriticalPrefix are its line starts,
    /// one for each manifest key except signature, and fc is Base64 text.
    /// </summary>
    internal static string fA() => "dornefen-update-v1";
    internal static string fa() => "version_code=";
    internal static string fB() => "version=";
    internal static string fb() => "download_url=";
    internal static string fC() => "sha256=";
    internal static string CriticalPrefix() => "critical=";
    internal static string fc() => "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETxGHQgaATere1BFfKQLU9gZzvqesNsAtZoo+0YDYhn/gfPdhvh/ooV+b4WeAlSL+e35ODRckNozzr/uc9HJs9w==";
    internal static string Fv() => "Описание обновления слишком велико.";
    internal static string Fz() => "Описание обновления неверно.";
    internal static string fD() => "Подпись описания обновления неверна.";

    // SocksTunnelClient: the tunnel service's pipe and action words
    internal static string eU() => ".";
    /// <summary>
    /// eU is the local machine name for a named pipe client and eu is the pipe name. status, start
    /// and stop are the three actions, and the messages after them cover a service that is not
    /// ready or not running, a tunnel already up, Xray not running, a failed start, no answer and
    /// an empty reply.
    /// </summary>
    internal static string eu() => "DornefenTunnel-v1";
    internal static string eT() => "status";
    internal static string et() => "start";
    internal static string es() => "stop";
    internal static string ex() => "Служба туннеля Dornefen не готова.";
    internal static string eY() => "Служба туннеля Dornefen не установлена или не запущена.";
    internal static string eW() => "Туннель уже запущен.";
    internal static string ew() => "Xray не запущен.";
    internal static string eX() => "Служба туннеля не смогла запустить туннель.";
    internal static string eV() => "Служба туннеля не ответила.";
    internal static string ev() => "Служба туннеля прислала пустой ответ.";
}
