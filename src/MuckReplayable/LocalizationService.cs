/*
 * Translates the game's and this plugin's interface text into one of 23 languages, using built-in
 * string tables, optional per-language dictionary files and live rewriting of labels already in
 * loaded scenes. Initialize loads the files and picks a language; SetLanguage increments Revision
 * and rescans labels, and Tick repeats the scan at most every two seconds. T and Ui resolve
 * catalog keys, while TranslateValue first maps visible English strings to keys through
 * EnglishKeys. Weak per-label tables keep each label's source text, so it can be translated again
 * after a language change. Player-authored text and labels under other assemblies' components stay
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MuckReforged;

/// <summary>
/// All members are static and share one set of tables and caches for the whole process. The label
/// scan calls Unity object APIs such as Resources.FindObjectsOfTypeAll, which Unity only permits on
/// the main thread, so every entry point that reaches the scan has to run there too.
/// </summary>
internal static class LocalizationService
{
	/// <summary>
	/// Language index space: a code's position here is its LanguageIndex value, the column it reads
	/// in every Text array and the position of its name in DisplayNames. Index 0, English, is the
	/// fallback for anything unrecognized. Dictionary file names are matched against these exact
	/// codes, ignoring case. Reordering or inserting codes shifts the positional arrays built with
	/// A, so every Text entry would have to change with it.
	/// </summary>
	internal static readonly string[] Codes =
	{
		"en", "ko", "ja", "zh-CN", "zh-TW", "es", "fr", "de", "pt-BR", "ru", "pl", "tr", "ar", "it", "nl", "uk", "cs", "hu", "ro", "id", "vi", "th", "hi"
	};
	/// <summary>
	/// Native names for the language picker, aligned by index with Codes; ValidateCatalog reports a
	/// length mismatch. LanguageDisplayName shows the code instead when the GUI font lacks the
	/// glyphs for a name, so a Thai row can read "th".
	/// </summary>
	internal static readonly string[] DisplayNames =
	{
		"English", "한국어", "日本語", "简体中文", "繁體中文", "Español", "Français", "Deutsch", "Português", "Русский", "Polski",
		"Türkçe", "العربية", "Italiano", "Nederlands", "Українська", "Čeština", "Magyar", "Română", "Bahasa Indonesia", "Tiếng Việt", "ไทย", "हिन्दी"
	};
	/// <summary>
	/// Core catalog: each key holds one string per language in Codes order, and keys compare
	/// case-insensitively. Arrays from A hold exactly the 13 values given, English through Arabic,
	/// so for Italian onward (index 13 and up) T falls through to AdditionalText. Arrays from
	/// AWithFallback are padded to all 23 languages with the English value, so those keys show
	/// English from Italian onward and never reach AdditionalText. AWithFallback reads Codes while
	/// this initializer runs, which works because static fields initialize in textual order and
	/// Codes comes first.
	/// </summary>
	private static readonly Dictionary<string, string[]> Text = new(StringComparer.OrdinalIgnoreCase)
	{
		["ui_hair_color"] = AWithFallback("Hair", "머리", "髪", "头发", "頭髮", "Cabello", "Cheveux", "Haare", "Cabelo", "Волосы", "Włosy", "Saç", "الشعر"),
		["ui_character_skin"] = AWithFallback("Skin color", "피부색", "肌の色", "肤色", "膚色", "Piel", "Peau", "Hautfarbe", "Pele", "Цвет кожи", "Kolor skóry", "Ten rengi", "لون البشرة"),
		["ui_character_preview"] = AWithFallback("Preview", "미리보기", "プレビュー", "预览", "預覽", "Vista previa", "Aperçu", "Vorschau", "Prévia", "Предпросмотр", "Podgląd", "Önizleme", "معاينة"),
		["ui_character_apply"] = AWithFallback("Apply", "적용", "適用", "应用", "套用", "Aplicar", "Appliquer", "Anwenden", "Aplicar", "Применить", "Zastosuj", "Uygula", "تطبيق"),
		["ui_character_reset"] = AWithFallback("Reset", "초기화", "リセット", "重置", "重設", "Restablecer", "Réinitialiser", "Zurücksetzen", "Redefinir", "Сбросить", "Resetuj", "Sıfırla", "إعادة ضبط"),
		["ui_pants_color"] = AWithFallback("Pants", "바지", "ズボン", "裤子", "褲子", "Pantalones", "Pantalon", "Hose", "Calças", "Брюки", "Spodnie", "Pantolon", "السروال"),
		["ui_character_save"] = AWithFallback("Save appearance", "외형 저장", "外見を保存", "保存外观", "儲存外觀", "Guardar aspecto", "Enregistrer", "Aussehen speichern", "Salvar aparência", "Сохранить облик", "Zapisz wygląd", "Görünümü kaydet", "حفظ المظهر"),
		["ui_character_loading"] = AWithFallback("Loading the Muck character…", "Muck 캐릭터를 불러오는 중…", "キャラクターを読込中…", "正在载入角色…", "正在載入角色…", "Cargando personaje…", "Chargement du personnage…", "Figur wird geladen…", "Carregando personagem…", "Загрузка персонажа…", "Wczytywanie postaci…", "Karakter yükleniyor…", "تحميل الشخصية…"),
		["ui_color_invalid"] = AWithFallback("Enter #RRGGBB, for example #66CC33.", "#66CC33처럼 #RRGGBB 형식으로 입력하세요.", "#66CC33のように#RRGGBBで入力してください。", "请输入#RRGGBB，例如#66CC33。", "請輸入#RRGGBB，例如#66CC33。", "Usa #RRGGBB, p. ej. #66CC33.", "Utilisez #RRGGBB, ex. #66CC33.", "#RRGGBB eingeben, z. B. #66CC33.", "Use #RRGGBB, como #66CC33.", "Введите #RRGGBB, например #66CC33.", "Wpisz #RRGGBB, np. #66CC33.", "#RRGGBB girin, ör. #66CC33.", "أدخل #RRGGBB مثل #66CC33."),
		["ui_character_color_note"] = AWithFallback("Changes stay in the preview until saved. Eyes and equipment keep their original colors.", "저장 전에는 미리보기에만 반영됩니다. 눈과 장비 색은 바뀌지 않습니다.", "保存するまでプレビューのみ変更します。目と装備の色は維持します。", "保存前仅更改预览，眼睛和装备颜色不变。", "儲存前僅更改預覽，眼睛和裝備顏色不變。", "La vista previa no cambia los ojos ni el equipo.", "Aperçu uniquement avant sauvegarde. Yeux et équipement inchangés.", "Vorschau bis zum Speichern. Augen und Ausrüstung bleiben unverändert.", "Prévia até salvar. Olhos e equipamentos não mudam.", "До сохранения меняется только предпросмотр. Глаза и снаряжение без изменений.", "Podgląd do zapisu. Oczy i sprzęt bez zmian.", "Kaydedene kadar önizleme. Gözler ve ekipman değişmez.", "معاينة حتى الحفظ. العيون والمعدات لا تتغير."),
		["title"] = A("Muck Reforged", "Muck 리포지드", "Muck リフォージド", "Muck 重铸版", "Muck 重鑄版", "Muck Reforged", "Muck Reforged", "Muck Reforged", "Muck Reforged", "Muck Reforged", "Muck Reforged", "Muck Reforged", "Muck Reforged"),
		["lobbies"] = A("Lobbies", "로비", "ロビー", "大厅", "大廳", "Salas", "Salons", "Lobbys", "Salas", "Лобби", "Pokoje", "Lobiler", "الردهات"),
		["saves"] = A("Saves", "세이브", "セーブ", "存档", "存檔", "Partidas guardadas", "Sauvegardes", "Spielstände", "Salvamentos", "Сохранения", "Zapisy", "Kayıtlar", "الحفظ"),
		["language"] = A("Language", "언어", "言語", "语言", "語言", "Idioma", "Langue", "Sprache", "Idioma", "Язык", "Język", "Dil", "اللغة"),
		["automatic"] = A("Automatic (System)", "자동 (시스템)", "自動 (システム)", "自动（系统）", "自動（系統）", "Automático (sistema)", "Automatique (système)", "Automatisch (System)", "Automático (sistema)", "Авто (система)", "Automatyczny (system)", "Otomatik (sistem)", "تلقائي (النظام)"),
		["start_game"] = A("Start Game", "게임 시작", "ゲーム開始", "开始游戏", "開始遊戲", "Iniciar partida", "Démarrer", "Spiel starten", "Iniciar jogo", "Начать игру", "Rozpocznij grę", "Oyunu başlat", "بدء اللعبة"),
		["host_lobby"] = A("Host Lobby", "로비 만들기", "ロビーを作成", "创建大厅", "建立大廳", "Crear sala", "Créer un salon", "Lobby erstellen", "Criar sala", "Создать лобби", "Utwórz lobby", "Lobi kur", "إنشاء ردهة"),
		["settings"] = A("Settings", "설정", "設定", "设置", "設定", "Ajustes", "Paramètres", "Einstellungen", "Configurações", "Настройки", "Ustawienia", "Ayarlar", "الإعدادات"),
		["achievements"] = A("Achievements", "도전 과제", "実績", "成就", "成就", "Logros", "Succès", "Erfolge", "Conquistas", "Достижения", "Osiągnięcia", "Başarımlar", "الإنجازات"),
		["customize"] = A("Customize", "꾸미기", "カスタマイズ", "自定义", "自訂", "Personalizar", "Personnaliser", "Anpassen", "Personalizar", "Настроить", "Dostosuj", "Özelleştir", "تخصيص"),
		["multiplayer"] = A("Multiplayer", "멀티플레이", "マルチプレイヤー", "多人游戏", "多人遊戲", "Multijugador", "Multijoueur", "Mehrspieler", "Multijogador", "Мультиплеер", "Tryb wieloosobowy", "Çok oyunculu", "اللعب الجماعي"),
		["about"] = A("About", "정보", "情報", "关于", "關於", "Acerca de", "À propos", "Über", "Sobre", "Об игре", "O grze", "Hakkında", "حول"),
		["quit"] = A("Quit", "종료", "終了", "退出", "離開", "Salir", "Quitter", "Beenden", "Sair", "Выйти", "Wyjdź", "Çıkış", "خروج"),
		["lobby_id"] = A("Lobby ID", "로비 번호", "ロビーID", "大厅 ID", "大廳 ID", "ID de sala", "ID du salon", "Lobby-ID", "ID da sala", "ID лобби", "ID lobby", "Lobi kimliği", "معرّف الردهة"),
		["back"] = A("Back", "뒤로", "戻る", "返回", "返回", "Atrás", "Retour", "Zurück", "Voltar", "Назад", "Wstecz", "Geri", "رجوع"),
		["ready"] = A("Ready", "준비 완료", "準備完了", "准备", "準備", "Listo", "Prêt", "Bereit", "Pronto", "Готов", "Gotowy", "Hazır", "جاهز"),
		["leave_lobby"] = A("Leave Lobby", "로비 나가기", "ロビーを退出", "离开大厅", "離開大廳", "Salir de la sala", "Quitter le salon", "Lobby verlassen", "Sair da sala", "Покинуть лобби", "Opuść lobby", "Lobiden ayrıl", "مغادرة الردهة"),
		["invite_friends"] = A("Invite Friends", "친구 초대", "フレンドを招待", "邀请好友", "邀請好友", "Invitar amigos", "Inviter des amis", "Freunde einladen", "Convidar amigos", "Пригласить друзей", "Zaproś znajomych", "Arkadaş davet et", "دعوة الأصدقاء"),
		["refresh"] = A("Refresh", "새로고침", "更新", "刷新", "重新整理", "Actualizar", "Actualiser", "Aktualisieren", "Atualizar", "Обновить", "Odśwież", "Yenile", "تحديث"),
		["quick_join"] = A("Quick Join", "빠른 참가", "クイック参加", "快速加入", "快速加入", "Unirse rápido", "Rejoindre rapidement", "Schnell beitreten", "Entrar rapidamente", "Быстрое подключение", "Szybkie dołączenie", "Hızlı katıl", "انضمام سريع"),
		["public_host"] = A("Host Public", "공개 방 만들기", "公開ロビーを作成", "创建公开房间", "建立公開房間", "Crear sala pública", "Créer un salon public", "Öffentliche Lobby erstellen", "Criar sala pública", "Создать открытое лобби", "Utwórz publiczne lobby", "Herkese açık lobi kur", "إنشاء ردهة عامة"),
		["friends_host"] = A("Host Friends", "친구 방 만들기", "フレンド用ロビーを作成", "创建好友房间", "建立好友房間", "Crear sala para amigos", "Créer un salon pour amis", "Lobby für Freunde erstellen", "Criar sala para amigos", "Создать лобби для друзей", "Utwórz lobby dla znajomych", "Arkadaş lobisi kur", "إنشاء ردهة للأصدقاء"),
		["private_host"] = A("Host Invite-only", "초대 전용 방", "招待限定ロビーを作成", "仅限邀请", "僅限邀請", "Crear sala solo por invitación", "Créer un salon sur invitation", "Lobby nur auf Einladung erstellen", "Criar sala somente por convite", "Создать лобби по приглашению", "Utwórz lobby na zaproszenie", "Yalnızca davetle lobi kur", "إنشاء ردهة بالدعوة فقط"),
		["join"] = A("Join", "참가", "参加", "加入", "加入", "Entrar", "Rejoindre", "Beitreten", "Entrar", "Войти", "Dołącz", "Katıl", "انضم"),
		["players"] = A("players", "명", "人", "人", "人", "jugadores", "joueurs", "Spieler", "jogadores", "игроков", "graczy", "oyuncu", "لاعبين"),
		["slot"] = A("Slot", "슬롯", "スロット", "栏位", "欄位", "Ranura", "Emplacement", "Slot", "Slot", "Слот", "Slot", "Yuva", "خانة"),
		["save_now"] = A("Save now", "지금 저장", "今すぐ保存", "立即保存", "立即儲存", "Guardar ahora", "Sauvegarder maintenant", "Jetzt speichern", "Salvar agora", "Сохранить сейчас", "Zapisz teraz", "Şimdi kaydet", "احفظ الآن"),
		["continue"] = A("Continue as host", "호스트로 이어하기", "ホストで続ける", "作为主机继续", "以主機繼續", "Continuar como host", "Continuer comme hôte", "Als Host fortsetzen", "Continuar como host", "Продолжить как хост", "Kontynuuj jako host", "Sunucu olarak devam", "متابعة كمضيف"),
		["empty"] = A("Empty", "비어 있음", "空", "空", "空", "Vacío", "Vide", "Leer", "Vazio", "Пусто", "Pusty", "Boş", "فارغ"),
		["close"] = A("Close [F6]", "닫기 [F6]", "閉じる [F6]", "关闭 [F6]", "關閉 [F6]", "Cerrar [F6]", "Fermer [F6]", "Schließen [F6]", "Fechar [F6]", "Закрыть [F6]", "Zamknij [F6]", "Kapat [F6]", "إغلاق [F6]"),
		["saved"] = A("Run saved", "런을 저장했습니다", "ゲームを保存しました", "已保存", "已儲存", "Partida guardada", "Partie sauvegardée", "Spiel gespeichert", "Jogo salvo", "Игра сохранена", "Zapisano", "Oyun kaydedildi", "تم الحفظ"),
		["host_only"] = A("Only the host can save the world", "월드 저장은 호스트만 할 수 있습니다", "ワールド保存はホストのみです", "只有主机能保存世界", "只有主機能儲存世界", "Solo el anfitrión puede guardar el mundo", "Seul l’hôte peut sauvegarder le monde", "Nur der Host kann die Welt speichern", "Somente o host pode salvar o mundo", "Только хост может сохранить мир", "Tylko host może zapisać świat", "Dünyayı yalnızca sunucu kaydedebilir", "المضيف فقط يمكنه حفظ العالم"),
		["no_lobbies"] = A("No public Muck Replayable lobbies found", "공개 Muck Replayable 로비가 없습니다", "Muck Replayableの公開ロビーが見つかりません", "未找到公开的 Muck Replayable 大厅", "找不到公開的 Muck Replayable 大廳", "No se encontraron salas públicas de Muck Replayable", "Aucun salon public Muck Replayable trouvé", "Keine öffentlichen Muck-Replayable-Lobbys gefunden", "Nenhuma sala pública do Muck Replayable encontrada", "Публичные лобби Muck Replayable не найдены", "Nie znaleziono publicznych lobby Muck Replayable", "Muck Replayable herkese açık lobisi bulunamadı", "لم يتم العثور على ردهات عامة لـ Muck Replayable"),
		["lobby_disabled"] = A("Lobby browser is disabled in the config.", "설정에서 로비 브라우저가 꺼져 있습니다.", "設定でロビーブラウザーが無効です。", "配置中已禁用大厅浏览器。", "設定中已停用大廳瀏覽器。", "El navegador de salas está desactivado en la configuración.", "Le navigateur de salons est désactivé dans la configuration.", "Der Lobby-Browser ist in der Konfiguration deaktiviert.", "O navegador de salas está desativado na configuração.", "Браузер лобби отключён в настройках.", "Przeglądarka lobby jest wyłączona w konfiguracji.", "Lobi tarayıcısı yapılandırmada devre dışı.", "متصفح الردهات معطّل في الإعدادات."),
		["save_help"] = A("F5: save active slot    F9: continue active slot    Autosave: {0}s", "F5: 현재 슬롯 저장    F9: 현재 슬롯 이어하기    자동 저장: {0}초", "F5: 現在のスロットを保存    F9: 現在のスロットを再開    自動保存: {0}秒", "F5：保存当前栏位    F9：继续当前栏位    自动保存：{0}秒", "F5：儲存目前欄位    F9：繼續目前欄位    自動儲存：{0}秒", "F5: guardar ranura activa    F9: continuar ranura activa    Autoguardado: {0}s", "F5 : sauvegarder l’emplacement actif    F9 : reprendre l’emplacement actif    Sauvegarde auto : {0}s", "F5: aktiven Slot speichern    F9: aktiven Slot fortsetzen    Automatisch: {0}s", "F5: salvar slot ativo    F9: continuar slot ativo    Salvamento automático: {0}s", "F5: сохранить активный слот    F9: продолжить активный слот    Автосохранение: {0}с", "F5: zapisz aktywny slot    F9: kontynuuj aktywny slot    Autozapis: {0}s", "F5: etkin yuvayı kaydet    F9: etkin yuvadan devam et    Otomatik kayıt: {0} sn", "F5: حفظ الخانة النشطة    F9: متابعة الخانة النشطة    الحفظ التلقائي: {0}ث"),
		["day"] = A("Day", "일차", "日目", "天", "天", "Día", "Jour", "Tag", "Dia", "День", "Dzień", "Gün", "اليوم"),
		["seed"] = A("seed", "시드", "シード", "种子", "種子", "semilla", "graine", "Seed", "semente", "сид", "ziarno", "tohum", "البذرة"),
		["lobby_refresh_failed"] = A("Lobby refresh failed: ", "로비 새로고침 실패: ", "ロビーの更新に失敗しました: ", "大厅刷新失败：", "大廳重新整理失敗：", "No se pudieron actualizar las salas: ", "Échec de l’actualisation des salons : ", "Lobby-Aktualisierung fehlgeschlagen: ", "Falha ao atualizar as salas: ", "Не удалось обновить лобби: ", "Nie udało się odświeżyć lobby: ", "Lobi yenilenemedi: ", "فشل تحديث الردهات: "),
		["lobby_created"] = A("Lobby created.", "로비를 만들었습니다.", "ロビーを作成しました。", "大厅已创建。", "大廳已建立。", "Sala creada.", "Salon créé.", "Lobby erstellt.", "Sala criada.", "Лобби создано.", "Utworzono lobby.", "Lobi oluşturuldu.", "تم إنشاء الردهة."),
		["lobby_create_failed"] = A("Could not create lobby: ", "로비를 만들 수 없습니다: ", "ロビーを作成できませんでした: ", "无法创建大厅：", "無法建立大廳：", "No se pudo crear la sala: ", "Impossible de créer le salon : ", "Lobby konnte nicht erstellt werden: ", "Não foi possível criar a sala: ", "Не удалось создать лобби: ", "Nie udało się utworzyć lobby: ", "Lobi oluşturulamadı: ", "تعذّر إنشاء الردهة: ")
	};
	/// <summary>
	/// Maps exact English strings shown by the game's own labels to catalog keys, ignoring case, so
	/// TranslatePlainValue can translate text this plugin did not write. Several spellings share
	/// one key; for example, "Move Forward" and "Forward" both give settings_forward. Only a whole
	/// trimmed string matches, so multi-line entries must match their newlines and rich-text tags
	/// exactly. Targets live in Text or SupplementalEnglish; a target found in neither would make T
	/// return the key itself as the label text.
	/// </summary>
	private static readonly Dictionary<string, string> EnglishKeys = new(StringComparer.OrdinalIgnoreCase)
	{
		["Start Game"] = "start_game",
		["Host Lobby"] = "host_lobby",
		["Join"] = "join",
		["Join Lobby"] = "join",
		["Settings"] = "settings",
		["Achievements"] = "achievements",
		["Customize"] = "customize",
		["Multiplayer"] = "multiplayer",
		["About"] = "about",
		["Quit"] = "quit",
		["Lobby ID"] = "lobby_id",
		["Back"] = "back",
		["Ready"] = "ready",
		["Leave Lobby"] = "leave_lobby",
		["Invite Friends"] = "invite_friends",
		["Language"] = "language",
		["Save"] = "save_now",
		["Close"] = "close",
		["Game"] = "settings_game",
		["Controls"] = "settings_controls",
		["Graphics"] = "settings_graphics",
		["Video"] = "settings_video",
		["Audio"] = "settings_audio",
		["Camera Shake"] = "settings_camera_shake",
		["Camera shake"] = "settings_camera_shake",
		["Field of View"] = "settings_fov",
		["FOV"] = "settings_fov",
		["Sensitivity"] = "settings_sensitivity",
		["Horizontal Invert"] = "settings_invert_horizontal",
		["Vertical Invert"] = "settings_invert_vertical",
		["Grass"] = "settings_grass",
		["Tutorial"] = "settings_tutorial",
		["Forward"] = "settings_forward",
		["Backward"] = "settings_backward",
		["Left"] = "settings_left",
		["Right"] = "settings_right",
		["Jump"] = "settings_jump",
		["Sprint"] = "settings_sprint",
		["Interact"] = "settings_interact",
		["Inventory"] = "settings_inventory",
		["Map"] = "settings_map",
		["Left Click / Attack"] = "settings_attack",
		["Right Click / Build"] = "settings_build",
		["Shadow Quality"] = "settings_shadow_quality",
		["Shadow Resolution"] = "settings_shadow_resolution",
		["Shadow Distance"] = "settings_shadow_distance",
		["Shadow Cascades"] = "settings_shadow_cascades",
		["Texture Quality"] = "settings_texture_quality",
		["Anti Aliasing"] = "settings_antialiasing",
		["Soft Particles"] = "settings_soft_particles",
		["Bloom"] = "settings_bloom",
		["Motion Blur"] = "settings_motion_blur",
		["Ambient Occlusion"] = "settings_ao",
		["Resolution"] = "settings_resolution",
		["Fullscreen"] = "settings_fullscreen",
		["Fullscreen Mode"] = "settings_fullscreen_mode",
		["VSync"] = "settings_vsync",
		["FPS Limit"] = "settings_fps_limit",
		["Volume"] = "settings_volume",
		["Music"] = "settings_music",
		["Off"] = "option_off",
		["On"] = "option_on",
		["Always"] = "option_always",
		["Half"] = "option_half",
		["Low"] = "option_low",
		["Medium"] = "option_medium",
		["High"] = "option_high",
		["Ultra"] = "option_ultra",
		["Hard"] = "option_hard",
		["Soft"] = "option_soft",
		["None"] = "option_none",
		["Two"] = "option_two",
		["Four"] = "option_four",
		["Fast"] = "option_fast",
		["Fancy"] = "option_fancy",
		["Apply"] = "ui_apply",
		["Back to Menu"] = "back_to_menu",
		["Click to reveal"] = "click_to_reveal",
		["Copy to clipboard"] = "copy_to_clipboard",
		["Creative"] = "mode_creative",
		["Delete save file"] = "delete_save_file",
		["Difficulty"] = "difficulty",
		["Easy"] = "difficulty_easy",
		["Game Mode"] = "game_mode",
		["Gameplay"] = "settings_gameplay",
		["Gamer"] = "difficulty_gamer",
		["Inverted Mouse Horizontal"] = "settings_invert_horizontal",
		["Inverted Mouse Vertical"] = "settings_invert_vertical",
		["Kick"] = "kick",
		["Loading Scene"] = "loading_scene",
		["Master volume"] = "master_volume",
		["Max FPS"] = "max_fps",
		["Move Backward"] = "settings_backward",
		["Move Forward"] = "settings_forward",
		["Move Left"] = "settings_left",
		["Move Right"] = "settings_right",
		["Music volume"] = "music_volume",
		["Normal"] = "difficulty_normal",
		["Okay dokay"] = "okay",
		["Player Damage"] = "player_damage",
		["Show Grass"] = "settings_grass",
		["Start"] = "start",
		["Survival"] = "mode_survival",
		["Texture Resolution"] = "settings_texture_quality",
		["Versus"] = "mode_versus",
		["You have been kicked from the server, f."] = "kicked_from_server",
		["Muck\n<size=70%>A game by Dani"] = "credit_game_by",
		["Music by:<size=75%>\nContext Sensitive"] = "credit_music_by",
		["Archer Trader"] = "archer_trader",
		["Armor"] = "craft_armor",
		["Armor (S)"] = "craft_armor_small",
		["Arrows"] = "craft_arrows",
		["Basic"] = "craft_basic",
		["BIG CHUNK"] = "boss_big_chunk",
		["Bows"] = "craft_bows",
		["Bring back your homies"] = "bring_back_homies",
		["Build"] = "craft_build",
		["CAULDRON"] = "craft_cauldron",
		["Chest"] = "craft_chest",
		["CRAFTING"] = "craft_crafting",
		["Fletching"] = "craft_fletching",
		["Fuel"] = "craft_fuel",
		["FURNACE"] = "craft_furnace",
		["Health\nShield\nArmor\nStrength\nCritical%\nSpeed\n"] = "inventory_stats_short",
		["Leave Game"] = "leave_game",
		["Menu"] = "menu",
		["Metal"] = "craft_metal",
		["Misc"] = "craft_misc",
		["Other"] = "craft_other",
		["Press R to rotate build"] = "rotate_build",
		["Respawn Totem"] = "respawn_totem",
		["Resume"] = "resume",
		["Smithing"] = "craft_smithing",
		["Stations"] = "craft_stations",
		["Tools"] = "craft_tools",
		["Weapons"] = "craft_weapons"
	};
	/// <summary>
	/// English text for keys whose only translation is Korean (SupplementalKorean); T returns these
	/// English values for every language except "ko". Many entries are EnglishKeys targets, so
	/// under French a game label "Graphics" resolves to settings_graphics and comes back as
	/// "Graphics" unchanged. It is built with L, so an odd argument count throws while the type
	/// initializes and makes every member of this class unusable.
	/// </summary>
	private static readonly Dictionary<string, string> SupplementalEnglish = L(
		"settings_language_button", "Language / 언어: {0}",
		"settings_language_title", "Language / 언어",
		"settings_language_hint", "Choose a language. The change is saved immediately.",
		"picker_close", "Done",
		"creative_not_ready", "Creative flight is not ready yet.",
		"creative_flight_enabled", "Creative flight enabled • WASD / Space / Ctrl • Shift to boost",
		"creative_flight_disabled", "Creative flight disabled",
		"creative_catalog_title", "Muck Reforged Creative Catalog",
		"creative_hud_on", "Creative • F4 sort backpack",
		"creative_hud_off", "Creative • F4 sort backpack",
		"spectating", "Spectating: {0}",
		"spectator_free_camera", "Free camera",
		"spectator_free_controls", "WASD / Space / Ctrl move • Shift boost • F follow player",
		"spectator_follow_controls", "LMB/RMB cycle • Wheel zoom • F free camera",
		"catalog_items", "Items",
		"catalog_artifacts", "Artifacts",
		"catalog_close", "Close [F7]",
		"catalog_search", "Search",
		"catalog_spawn_hint", "Clicking an entry spawns a networked stack in front of your character.",
		"sort_held", "Put down the held item before sorting.",
		"sort_done", "Backpack sorted and partial stacks combined.",
		"save_slot_invalid", "Save slot {0} is empty or unreadable.",
		"save_world_loading", "The world is still loading; save again when play begins.",
		"save_failed", "Save failed: {0}",
		"load_timeout", "Load failed: the world did not finish initializing.",
		"loaded_day_seed", "Loaded day {0} • seed {1}",
		"load_partial_failed", "Load partially failed: {0}",
		"save_slots_full", "All 24 world slots are occupied. Open Worlds and save over a world you no longer need.",
		"leave_run_before_load", "Leave the current run before loading another save. Hot-loading would mix two world seeds.",
		"steam_not_ready", "Steam manager is not ready.",
		"saved_lobby_failed", "Could not create a lobby for the saved run.",
		"saved_scene_not_ready", "The lobby scene is not ready; the saved run was not started.",
		"saved_prepare_failed", "The saved run could not prepare its lobby.",
		"saved_lobby_closed", "The lobby closed before the saved run could start.",
		"lobby_vanilla", "This is a vanilla lobby. Disable Muck Reforged before joining it.",
		"lobby_rules_mismatch", "Host settings will be used for this lobby.",
		"lobby_protocol_mismatch", "Incompatible Muck Reforged protocol: host {0}, local {1}",
		"artifact_header", "Choose one artifact",
		"artifact_subtitle", "You receive only the chosen artifact. Compare current stacks and the next effect.",
		"artifact_stack", "Current {0}  →  After pick {1}",
		"artifact_choose", "Choose this artifact",
		"tier_common", "COMMON",
		"tier_rare", "RARE",
		"tier_legendary", "LEGENDARY",
		"settings_game", "Game",
		"settings_controls", "Controls",
		"settings_graphics", "Graphics",
		"settings_video", "Video",
		"settings_audio", "Audio",
		"settings_camera_shake", "Camera Shake",
		"settings_fov", "Field of View",
		"settings_sensitivity", "Sensitivity",
		"settings_invert_horizontal", "Horizontal Invert",
		"settings_invert_vertical", "Vertical Invert",
		"settings_grass", "Grass",
		"settings_tutorial", "Tutorial",
		"settings_forward", "Forward",
		"settings_backward", "Backward",
		"settings_left", "Left",
		"settings_right", "Right",
		"settings_jump", "Jump",
		"settings_sprint", "Sprint",
		"settings_interact", "Interact",
		"settings_inventory", "Inventory",
		"settings_map", "Map",
		"settings_attack", "Left Click / Attack",
		"settings_build", "Right Click / Build",
		"settings_shadow_quality", "Shadow Quality",
		"settings_shadow_resolution", "Shadow Resolution",
		"settings_shadow_distance", "Shadow Distance",
		"settings_shadow_cascades", "Shadow Cascades",
		"settings_texture_quality", "Texture Quality",
		"settings_antialiasing", "Anti Aliasing",
		"settings_soft_particles", "Soft Particles",
		"settings_bloom", "Bloom",
		"settings_motion_blur", "Motion Blur",
		"settings_ao", "Ambient Occlusion",
		"settings_resolution", "Resolution",
		"settings_fullscreen", "Fullscreen",
		"settings_fullscreen_mode", "Fullscreen Mode",
		"settings_vsync", "VSync",
		"settings_fps_limit", "FPS Limit",
		"settings_volume", "Volume",
		"settings_music", "Music",
		"option_off", "Off",
		"option_on", "On",
		"option_always", "Always",
		"option_half", "Half",
		"option_low", "Low",
		"option_medium", "Medium",
		"option_high", "High",
		"option_ultra", "Ultra",
		"option_hard", "Hard",
		"option_soft", "Soft",
		"option_none", "None",
		"option_two", "Two",
		"option_four", "Four",
		"option_fast", "Fast",
		"option_fancy", "Fancy",
		"ui_apply", "Apply",
		"back_to_menu", "Back to Menu",
		"click_to_reveal", "Click to reveal",
		"copy_to_clipboard", "Copy to clipboard",
		"mode_creative", "Creative",
		"delete_save_file", "Delete save file",
		"difficulty", "Difficulty",
		"difficulty_easy", "Easy",
		"game_mode", "Game Mode",
		"settings_gameplay", "Gameplay",
		"difficulty_gamer", "Gamer",
		"kick", "Kick",
		"loading_scene", "Loading Scene",
		"master_volume", "Master volume",
		"max_fps", "Max FPS",
		"music_volume", "Music volume",
		"difficulty_normal", "Normal",
		"okay", "Okay",
		"player_damage", "Player Damage",
		"start", "Start",
		"mode_survival", "Survival",
		"mode_versus", "Versus",
		"kicked_from_server", "You have been kicked from the server.",
		"version_prefix", "Version ",
		"credit_game_by", "Muck\n<size=70%>A game by Dani",
		"credit_music_by", "Music by:<size=75%>\nContext Sensitive",
		"credit_testers", "Testers: {0}",
		"credit_assets", "Shaders & Textures: {0}",
		"archer_trader", "Archer Trader",
		"craft_armor", "Armor",
		"craft_armor_small", "Armor (S)",
		"craft_arrows", "Arrows",
		"craft_basic", "Basic",
		"boss_big_chunk", "BIG CHUNK",
		"craft_bows", "Bows",
		"bring_back_homies", "Bring back your homies",
		"craft_build", "Build",
		"craft_cauldron", "CAULDRON",
		"craft_chest", "Chest",
		"craft_crafting", "CRAFTING",
		"craft_fletching", "Fletching",
		"craft_fuel", "Fuel",
		"craft_furnace", "FURNACE",
		"inventory_stats_short", "Health\nShield\nArmor\nStrength\nCritical%\nSpeed\n",
		"leave_game", "Leave Game",
		"menu", "Menu",
		"craft_metal", "Metal",
		"craft_misc", "Misc",
		"craft_other", "Other",
		"rotate_build", "Press R to rotate build",
		"respawn_totem", "Respawn Totem",
		"resume", "Resume",
		"craft_smithing", "Smithing",
		"craft_stations", "Stations",
		"craft_tools", "Tools",
		"craft_weapons", "Weapons");
	/// <summary>
	/// Korean counterparts of SupplementalEnglish, used only when CurrentCode is exactly "ko".
	/// ValidateCatalog reports each SupplementalEnglish key that is absent or blank here. A key
	/// that exists only here is never read, because T finds keys through the English table first.
	/// </summary>
	private static readonly Dictionary<string, string> SupplementalKorean = L(
		"settings_language_button", "언어 / Language: {0}",
		"settings_language_title", "언어 / Language",
		"settings_language_hint", "사용할 언어를 고르세요. 선택 즉시 저장됩니다.",
		"picker_close", "완료",
		"creative_not_ready", "크리에이티브 비행을 아직 시작할 수 없습니다.",
		"creative_flight_enabled", "크리에이티브 비행 켜짐 • WASD / Space / Ctrl • Shift 가속",
		"creative_flight_disabled", "크리에이티브 비행 꺼짐",
		"creative_catalog_title", "Muck 리포지드 크리에이티브 카탈로그",
		"creative_hud_on", "크리에이티브 • F4 배낭 정리",
		"creative_hud_off", "크리에이티브 • F4 배낭 정리",
		"spectating", "관전 중: {0}",
		"spectator_free_camera", "자유 카메라",
		"spectator_free_controls", "WASD / Space / Ctrl 이동 • Shift 가속 • F 플레이어 추적",
		"spectator_follow_controls", "좌/우 클릭 대상 변경 • 휠 확대/축소 • F 자유 카메라",
		"catalog_items", "아이템",
		"catalog_artifacts", "유물",
		"catalog_close", "닫기 [F7]",
		"catalog_search", "검색",
		"catalog_spawn_hint", "항목을 누르면 캐릭터 앞에 네트워크 동기화된 묶음이 생성됩니다.",
		"sort_held", "손에 든 아이템을 내려놓은 뒤 정리하세요.",
		"sort_done", "배낭을 정리하고 나뉜 묶음을 합쳤습니다.",
		"save_slot_invalid", "세이브 슬롯 {0}이 비어 있거나 읽을 수 없습니다.",
		"save_world_loading", "월드를 불러오는 중입니다. 플레이가 시작된 뒤 다시 저장하세요.",
		"save_failed", "저장 실패: {0}",
		"load_timeout", "불러오기 실패: 월드 초기화가 끝나지 않았습니다.",
		"loaded_day_seed", "{0}일차 불러옴 • 시드 {1}",
		"load_partial_failed", "일부 불러오기 실패: {0}",
		"save_slots_full", "월드 슬롯 24개가 모두 찼습니다. Worlds에서 더 이상 필요 없는 월드에 덮어쓰세요.",
		"leave_run_before_load", "다른 세이브를 불러오려면 현재 런에서 먼저 나가세요. 실행 중 불러오기는 서로 다른 월드 시드를 섞게 됩니다.",
		"steam_not_ready", "Steam 관리자가 아직 준비되지 않았습니다.",
		"saved_lobby_failed", "저장된 런을 위한 로비를 만들 수 없습니다.",
		"saved_scene_not_ready", "로비 화면이 준비되지 않아 저장된 런을 시작하지 않았습니다.",
		"saved_prepare_failed", "저장된 런의 로비를 준비하지 못했습니다.",
		"saved_lobby_closed", "저장된 런을 시작하기 전에 로비가 닫혔습니다.",
		"lobby_vanilla", "일반 Muck 로비입니다. 참가하려면 Muck 리포지드를 끄세요.",
		"lobby_rules_mismatch", "호스트와 리포지드 규칙이 다릅니다. 월드 및 게임플레이 설정을 호스트와 동일하게 맞추세요.",
		"lobby_protocol_mismatch", "Muck 리포지드 프로토콜이 호환되지 않습니다: 호스트 {0}, 내 버전 {1}",
		"artifact_header", "유물 하나를 선택하세요",
		"artifact_subtitle", "선택한 유물만 획득합니다. 현재 중첩과 다음 효과를 비교하세요.",
		"artifact_stack", "현재 {0}중첩  →  획득 후 {1}중첩",
		"artifact_choose", "이 유물 선택",
		"tier_common", "일반",
		"tier_rare", "희귀",
		"tier_legendary", "전설",
		"settings_game", "게임",
		"settings_controls", "조작",
		"settings_graphics", "그래픽",
		"settings_video", "화면",
		"settings_audio", "오디오",
		"settings_camera_shake", "화면 흔들림",
		"settings_fov", "시야각",
		"settings_sensitivity", "마우스 감도",
		"settings_invert_horizontal", "가로축 반전",
		"settings_invert_vertical", "세로축 반전",
		"settings_grass", "잔디",
		"settings_tutorial", "튜토리얼",
		"settings_forward", "앞으로",
		"settings_backward", "뒤로",
		"settings_left", "왼쪽",
		"settings_right", "오른쪽",
		"settings_jump", "점프",
		"settings_sprint", "달리기",
		"settings_interact", "상호작용",
		"settings_inventory", "인벤토리",
		"settings_map", "지도",
		"settings_attack", "좌클릭 / 공격",
		"settings_build", "우클릭 / 건축",
		"settings_shadow_quality", "그림자 품질",
		"settings_shadow_resolution", "그림자 해상도",
		"settings_shadow_distance", "그림자 거리",
		"settings_shadow_cascades", "그림자 단계",
		"settings_texture_quality", "텍스처 품질",
		"settings_antialiasing", "안티앨리어싱",
		"settings_soft_particles", "부드러운 파티클",
		"settings_bloom", "블룸",
		"settings_motion_blur", "모션 블러",
		"settings_ao", "환경광 차폐",
		"settings_resolution", "해상도",
		"settings_fullscreen", "전체 화면",
		"settings_fullscreen_mode", "전체 화면 모드",
		"settings_vsync", "수직 동기화",
		"settings_fps_limit", "FPS 제한",
		"settings_volume", "효과음 크기",
		"settings_music", "음악 크기",
		"option_off", "끔",
		"option_on", "켬",
		"option_always", "항상",
		"option_half", "절반",
		"option_low", "낮음",
		"option_medium", "중간",
		"option_high", "높음",
		"option_ultra", "최고",
		"option_hard", "하드",
		"option_soft", "소프트",
		"option_none", "없음",
		"option_two", "2단계",
		"option_four", "4단계",
		"option_fast", "빠름",
		"option_fancy", "고급",
		"ui_apply", "적용",
		"back_to_menu", "메인 메뉴로",
		"click_to_reveal", "눌러서 보기",
		"copy_to_clipboard", "클립보드에 복사",
		"mode_creative", "크리에이티브",
		"delete_save_file", "세이브 파일 삭제",
		"difficulty", "난이도",
		"difficulty_easy", "쉬움",
		"game_mode", "게임 모드",
		"settings_gameplay", "게임플레이",
		"difficulty_gamer", "게이머",
		"kick", "강퇴",
		"loading_scene", "화면 불러오는 중",
		"master_volume", "전체 음량",
		"max_fps", "최대 프레임률",
		"music_volume", "음악 음량",
		"difficulty_normal", "보통",
		"okay", "확인",
		"player_damage", "플레이어 피해",
		"start", "시작",
		"mode_survival", "생존",
		"mode_versus", "대전",
		"kicked_from_server", "서버에서 강퇴되었습니다.",
		"version_prefix", "버전 ",
		"credit_game_by", "Muck\n<size=70%>Dani가 만든 게임",
		"credit_music_by", "음악:<size=75%>\nContext Sensitive",
		"credit_testers", "테스터: {0}",
		"credit_assets", "셰이더 및 텍스처: {0}",
		"archer_trader", "궁수 상인",
		"craft_armor", "방어구",
		"craft_armor_small", "소형 방어구",
		"craft_arrows", "화살",
		"craft_basic", "기본",
		"boss_big_chunk", "빅 청크",
		"craft_bows", "활",
		"bring_back_homies", "동료를 되살리세요",
		"craft_build", "건축",
		"craft_cauldron", "가마솥",
		"craft_chest", "상자",
		"craft_crafting", "제작",
		"craft_fletching", "화살 제작",
		"craft_fuel", "연료",
		"craft_furnace", "용광로",
		"inventory_stats_short", "체력\n보호막\n방어력\n공격력\n치명타 확률\n이동 속도\n",
		"leave_game", "게임 나가기",
		"menu", "메인 메뉴",
		"craft_metal", "금속",
		"craft_misc", "기타",
		"craft_other", "기타",
		"rotate_build", "R 키로 건축물 회전",
		"respawn_totem", "부활 토템",
		"resume", "계속하기",
		"craft_smithing", "대장간",
		"craft_stations", "제작 시설",
		"craft_tools", "도구",
		"craft_weapons", "무기");
	/// <summary>
	/// English templates for this plugin's own screens, many with string.Format placeholders that
	/// Ui fills. T checks this table before SupplementalEnglish, so a key present in both resolves
	/// here. Format items follow .NET rules: in ui_world_row, {5:00} pads minutes to two digits, so
	/// 7 becomes "07".
	/// </summary>
	private static readonly Dictionary<string, string> UiEnglish = L(
		"mod_list", "Mod List",
		"ui_back", "Back",
		"ui_close", "Close",
		"ui_public", "Public",
		"ui_public_servers", "Public Servers",
		"ui_friends", "Friends",
		"ui_worlds", "Worlds",
		"ui_join_friend", "Join a friend's server",
		"ui_join_no_code", "Join without a lobby code",
		"ui_friends_none", "No compatible friends' lobbies found",
		"ui_running_world", "Running world",
		"ui_waiting_lobby", "Waiting in lobby",
		"ui_modifiers", "Modifiers",
		"ui_current_lobby", "Current lobby",
		"ui_play_with_others", "Play with others",
		"ui_hosting_settings", "Hosting Settings",
		"ui_host_game", "Host Game",
		"ui_searching", "Searching for public lobbies…",
		"ui_join_available", "Join becomes available when a public lobby is found.",
		"ui_room_name", "Room name",
		"ui_password_optional", "Password (optional)",
		"ui_password_hint_new", "Leave blank to host without a password. Passwords are never stored as plain text.",
		"ui_password_hint_existing", "Leave blank to remove the current password. Passwords are never stored as plain text.",
		"ui_listing_hint", "A password-protected room may still appear in Public Servers. Turn the listing off to make it friends/invite-only.",
		"ui_world_modifiers", "World Modifiers",
		"ui_rules_sync", "These rules are saved with the world and synchronized to every player.",
		"ui_only_host", "Only the lobby host can edit these settings.",
		"ui_creating_lobby", "Creating Steam lobby…",
		"ui_world_settings", "World Settings",
		"ui_saved_world", "Saved World",
		"ui_saved_modifiers_hint", "Modifiers apply the next time this world is loaded. Multiplayer guests receive the host's exact settings.",
		"ui_save_world_settings", "Save World Settings",
		"ui_password_required", "Password required",
		"ui_room_locked", "This room is locked.",
		"ui_cancel", "Cancel",
		"ui_your_worlds", "Your Worlds",
		"ui_autosave_hint", "Worlds autosave every {0} seconds. Most recently played worlds appear first.",
		"ui_no_saved_worlds", "No saved worlds yet",
		"ui_create_world_hint", "Create a world with Host Game. It will appear here after the first autosave.",
		"ui_selected", "Selected: {0}  •  Day {1}  •  Seed {2}",
		"ui_rules", "Rules: {0}",
		"ui_enter_world", "Enter World",
		"ui_host_world", "Host World",
		"ui_create_new_world", "Create New World",
		"ui_save_current_world", "Save Current World",
		"ui_host_rules", "Host rules sync when you join.",
		"ui_public_rules", "Public Muck Replayable games are shown here.",
		"ui_friends_rules", "Compatible lobbies hosted by Steam friends are shown here. Steam invitations also join directly.",
		"ui_current_rules", "Host rules sync when you join.",
		"ui_only_host_saved", "Only the lobby host can edit saved-world settings.",
		"ui_apply_hosting", "Apply Hosting Settings",
		"ui_host_selected_world", "Host Selected World",
		"ui_host_game_action", "Host Game",
		"ui_confirm_delete", "Confirm Delete",
		"ui_delete_world", "Delete World",
		"ui_customize", "Customize",
		"ui_skin_tone", "Skin tone",
		"ui_skin_color", "Skin color",
		"ui_preview", "Preview",
		"ui_reset_color", "Reset",
		"ui_tone_olive", "Olive",
		"ui_tone_warm", "Warm",
		"ui_tone_tan", "Tan",
		"ui_tone_deep", "Deep",
		"ui_hat", "Hat",
		"ui_hat_on", "Vanilla cap: ON",
		"ui_hat_off", "Vanilla cap: OFF",
		"ui_customize_note", "Only the body skin changes; hair, clothes, armor and weapons stay untouched.",
		"ui_done", "Done",
		"ui_world_contracts", "WORLD CONTRACTS",
		"ui_complete", "COMPLETE",
		"ui_coal", "Coal",
		"ui_iron", "Iron",
		"ui_return_surface", "Return to Surface",
		"ui_run_statistics", "Run Statistics",
		"ui_run_statistics_hint", "{0} closes · live host-authoritative values",
		"ui_statistics_syncing", "Statistics are synchronizing from the host…",
		"ui_player", "Player",
		"ui_kills", "Kills",
		"ui_damage", "Damage",
		"ui_taken", "taken",
		"ui_deaths", "Deaths",
		"ui_revives", "Revives",
		"ui_chests", "Chests",
		"ui_powerups", "Powerups",
		"ui_stats_row", "{0}   Kills {1} · Damage {2} / taken {3} · Deaths {4} · Revives {5} · Chests {6} · Powerups {7}",
		"ui_stats_labels", "HP\nShield\nDMG Reduction\nStrength\nCritical\nAttack interval\nSpeed\nMax Hit",
		"ui_achievements", "Achievements",
		"ui_vanilla_achievements", "Vanilla Achievements",
		"ui_replayable_achievements", "Replayable Achievements",
		"ui_replayable_challenges", "Replayable challenges · local progress · F7 closes",
		"ui_achievement_unlocked", "Achievement unlocked: {0}",
		"ui_invite_friends", "Invite friend(s)",
		"ui_beds_night", "Beds can only be used at night.",
		"ui_sleeping", "Sleeping… everyone asleep makes night pass ×7. Press {0} or a movement key to wake.",
		"ui_return_lobby_cancelled", "Return to lobby cancelled.",
		"ui_return_lobby_countdown", "Returning to the same lobby in {0}…",
		"ui_joining_world", "Joining running world…",
		"ui_public_join_closed", "Public joining is closed. Current players stay connected.",
		"ui_no_steam_lobby", "No Steam lobby is available for this run.",
		"ui_host_only_change", "Only the lobby host can change hosting settings.",
		"ui_host_settings_updated", "Hosting settings updated.",
		"ui_world_saved", "World settings saved.",
		"ui_world_save_failed", "World settings could not be saved.",
		"ui_incorrect_password", "Incorrect password.",
		"ui_world_deleted", "World deleted. A recoverable copy was moved to Saves/Trash.",
		"ui_world_delete_failed", "The world could not be deleted.",
		"ui_public_room_created", "Public room created.",
		"ui_friend_room_created", "Friends/invite-only room created.",
		"ui_surface_available", "Return to Surface is available while exploring a cave.",
		"ui_unconscious", "You lose consciousness…",
		"ui_surface_wake", "You wake up outside the cave. HP and hunger were lost.",
		"ui_terrain_corrected", "Terrain depression corrected.",
		"ui_third_person_on", "Third-person camera enabled ({0})",
		"ui_third_person_off", "First-person camera enabled ({0})",
		"ui_contract_complete", "Contract complete: {0}  +{1} gold",
		"ui_host_modifiers_updated", "The host updated the world modifiers.",
		"ui_floor_recovery", "World-floor recovery returned you to solid ground.",
		"ui_victory_continue", "Victory! You returned to the island and can keep playing.",
		"ui_blood_moon", "BLOOD MOON",
		"ui_blood_moon_tonight", "BLOOD MOON TONIGHT",
		"ui_blood_moon_active_hint", "Stronger enemies are hunting after dusk.",
		"ui_blood_moon_prepare_hint", "Prepare before dusk — enemies will be stronger.",
		"ui_mythical_stacks_max", "Mythical stacks: {0}/{1} (MAX)",
		"ui_mythical_stacks_next", "Mythical stacks: {0}/{1} → {2}/{1}",
		"ui_mythical_stacks", "Mythical stacks: {0}",
		"ui_effect_stack", "Effect stack {0} → {1}",
		"contract_kill_weak", "Defeat 3 weaker enemies",
		"contract_gather_coal_iron", "Gather coal and iron",
		"contract_gather_fir", "Gather fir wood",
		"contract_complete_totem", "Complete a Battle Totem",
		"contract_kill_moderate", "Defeat 3 moderate enemies",
		"contract_gather_adamantite", "Gather adamantite",
		"contract_gather_oak", "Gather oak wood",
		"contract_complete_epic", "Complete an Epic Battle Totem",
		"contract_kill_hard", "Defeat 3 hard enemies",
		"contract_gather_obamium", "Gather obamium",
		"contract_gather_dark_oak", "Gather dark oak wood",
		"achievement_impossible_name", "How?? That's Impossible!",
		"achievement_impossible_desc", "Beat the game in Impossible mode.",
		"achievement_rich_name", "Rich",
		"achievement_rich_desc", "Open your first paid Mythical Chest.",
		"achievement_golitah_name", "The Caves Rumble..",
		"achievement_golitah_desc", "Defeat Goliath.",
		"achievement_overpowered_name", "Overpowered",
		"achievement_overpowered_desc", "Get all six Mythical powerups in one run.",
		"achievement_epic_name", "Epic",
		"achievement_epic_desc", "Complete an Epic Battle Totem.",
		"achievement_impossible_fast_name", "An Impossible Move",
		"achievement_impossible_fast_desc", "Beat Impossible mode in fewer than 12 days.",
		"achievement_towers_name", "No More Towers",
		"achievement_towers_desc", "Complete every normal Battle Totem in one run.",
		"achievement_woodcutter_name", "Professional Woodcutter",
		"achievement_woodcutter_desc", "Carry every type of wood at once.",
		"achievement_contractor_name", "Contractor",
		"achievement_contractor_desc", "Complete 10 World Contracts.",
		"achievement_golden_touch_name", "Golden Touch",
		"achievement_golden_touch_desc", "Defeat a Golden Goblin.",
		"mod_infinite_coins", "Infinite Coins",
		"mod_infinite_coins_desc", "Chests and shops are free; the displayed coin balance remains effectively unlimited.",
		"mod_friendly_villagers", "Friendly Villagers",
		"mod_friendly_villagers_desc", "Woodmen stay peaceful even when struck. Other monsters remain hostile.",
		"mod_resource_bounty", "Resource Bounty",
		"mod_resource_bounty_desc", "Trees, rocks and ore nodes drop twice their normal resources.",
		"mod_protected_builds", "Protected Builds",
		"mod_protected_builds_desc", "Enemy attacks cannot damage player-built structures.",
		"mod_no_hunger", "No Hunger",
		"mod_no_hunger_desc", "Hunger never decreases; health and stamina rules are otherwise unchanged.",
		"mod_epic_world", "Epic World",
		"mod_epic_world_desc", "Epic battle totems and mythical red powerup chests appear much more often.",
		"ui_locked_room", "[LOCKED] {0}",
		"ui_world_row", "{0}  •  Day {1}  •  {2} {3}  •  {4}h {5:00}m  •  Seed {6}",
		"difficulty_impossible", "Impossible",
		"ui_saved_world_ready", "Saved world is ready as {0}. Press Start Game when everyone is in the lobby.",
		"ui_access_public", "public",
		"ui_access_friends", "friends/invite-only",
		"ui_free_chest_creative", "Open chest\n<size=75%>Free in Creative",
		"ui_free_chest_world", "Open chest\n<size=75%>Free in this world",
		"ui_no_recent_errors", "No recent BepInEx errors.",
		"ui_recent_errors", "Recent errors (newest {0}):",
		"ui_mod_list_unavailable", "Mod list unavailable: {0}",
		"ui_stats_player_fallback", "Player {0}",
		"ui_achievements_tab_replayable", "Muck Replayable ({0}/{1})",
		"ui_achievements_tab_steam", "Steam ({0}/{1})",
		"ui_achievements_tab_steam_plain", "Steam",
		"ui_steam_achievements_hint", "Muck's Steam achievements · read-only · F7 closes",
		"ui_steam_achievements_unavailable", "Steam achievements are unavailable. Make sure Steam is running.",
		"ui_achievement_unlocked_on", "Unlocked {0}",
		"ui_achievement_status_unlocked", "Unlocked",
		"ui_achievement_status_locked", "Locked",
		"ui_achievement_progress", "Progress {0}/{1}",
		"ui_achievement_toast_header", "Achievement Unlocked",
		"ui_on", "ON",
		"ui_off", "OFF");
	/// <summary>
	/// Korean versions of UiEnglish, read only for "ko" and checked by ValidateCatalog in the same
	/// way. Placeholders must keep the English indexes because Ui passes one argument list to
	/// either template. An index beyond the supplied arguments makes string.Format throw, and Ui
	/// then shows the raw template.
	/// </summary>
	private static readonly Dictionary<string, string> UiKorean = L(
		"mod_list", "모드 목록",
		"ui_back", "뒤로",
		"ui_close", "닫기",
		"ui_public", "공개",
		"ui_public_servers", "공개 서버",
		"ui_friends", "친구",
		"ui_worlds", "월드",
		"ui_join_friend", "친구 서버 참가",
		"ui_join_no_code", "로비 코드 없이 참가",
		"ui_friends_none", "참가 가능한 친구 로비가 없습니다",
		"ui_running_world", "월드 진행 중",
		"ui_waiting_lobby", "로비에서 대기 중",
		"ui_modifiers", "변경 사항",
		"ui_current_lobby", "현재 로비",
		"ui_play_with_others", "다른 플레이어와 함께",
		"ui_hosting_settings", "호스팅 설정",
		"ui_host_game", "게임 호스트",
		"ui_searching", "공개 로비 검색 중…",
		"ui_join_available", "공개 로비가 검색되면 참가할 수 있습니다.",
		"ui_room_name", "방 이름",
		"ui_password_optional", "비밀번호 (선택)",
		"ui_password_hint_new", "비워 두면 비밀번호 없이 호스트합니다. 비밀번호는 평문으로 저장되지 않습니다.",
		"ui_password_hint_existing", "비워 두면 현재 비밀번호를 제거합니다. 비밀번호는 평문으로 저장되지 않습니다.",
		"ui_listing_hint", "비밀번호 방도 공개 서버에 표시될 수 있습니다. 친구/초대 전용으로 하려면 공개 목록을 끄세요.",
		"ui_world_modifiers", "월드 설정",
		"ui_rules_sync", "이 규칙은 월드에 저장되며 모든 플레이어에게 동기화됩니다.",
		"ui_only_host", "로비 호스트만 이 설정을 변경할 수 있습니다.",
		"ui_creating_lobby", "Steam 로비 생성 중…",
		"ui_world_settings", "월드 설정",
		"ui_saved_world", "저장된 월드",
		"ui_saved_modifiers_hint", "이 설정은 다음 월드 로드부터 적용됩니다. 멀티플레이어 참가자는 호스트 설정을 그대로 받습니다.",
		"ui_save_world_settings", "월드 설정 저장",
		"ui_password_required", "비밀번호 필요",
		"ui_room_locked", "이 방은 잠겨 있습니다.",
		"ui_cancel", "취소",
		"ui_your_worlds", "내 월드",
		"ui_autosave_hint", "월드는 {0}초마다 자동 저장되며 최근 월드가 먼저 표시됩니다.",
		"ui_no_saved_worlds", "저장된 월드가 없습니다",
		"ui_create_world_hint", "게임 호스트로 월드를 만들면 첫 자동 저장 후 여기에 표시됩니다.",
		"ui_selected", "선택됨: {0}  •  {1}일차  •  시드 {2}",
		"ui_rules", "규칙: {0}",
		"ui_enter_world", "월드 입장",
		"ui_host_world", "월드 호스트",
		"ui_create_new_world", "새 월드 만들기",
		"ui_save_current_world", "현재 월드 저장",
		"ui_host_rules", "참가하면 호스트 규칙이 동기화됩니다.",
		"ui_public_rules", "공개 Muck Replayable 게임이 여기에 표시됩니다.",
		"ui_friends_rules", "Steam 친구가 호스트한 호환 로비가 표시됩니다. Steam 초대로도 바로 참가할 수 있습니다.",
		"ui_current_rules", "참가하면 호스트 규칙이 동기화됩니다.",
		"ui_only_host_saved", "저장된 월드 설정은 로비 호스트만 변경할 수 있습니다.",
		"ui_apply_hosting", "호스팅 설정 적용",
		"ui_host_selected_world", "선택한 월드 호스트",
		"ui_host_game_action", "게임 호스트",
		"ui_confirm_delete", "삭제 확인",
		"ui_delete_world", "월드 삭제",
		"ui_customize", "꾸미기",
		"ui_skin_tone", "피부색",
		"ui_skin_color", "피부색",
		"ui_preview", "미리보기",
		"ui_reset_color", "초기화",
		"ui_tone_olive", "올리브",
		"ui_tone_warm", "웜",
		"ui_tone_tan", "태닝",
		"ui_tone_deep", "다크",
		"ui_hat", "모자",
		"ui_hat_on", "바닐라 모자: 켜짐",
		"ui_hat_off", "바닐라 모자: 꺼짐",
		"ui_customize_note", "몸 색상만 바뀌며 머리카락·옷·갑옷·무기는 그대로 유지됩니다.",
		"ui_done", "완료",
		"ui_world_contracts", "월드 계약",
		"ui_complete", "완료",
		"ui_coal", "석탄",
		"ui_iron", "철",
		"ui_return_surface", "지상으로 돌아가기",
		"ui_run_statistics", "런 통계",
		"ui_run_statistics_hint", "{0}: 닫기 · 호스트 기준 실시간 수치",
		"ui_statistics_syncing", "호스트에서 통계를 동기화하는 중…",
		"ui_player", "플레이어",
		"ui_kills", "처치",
		"ui_damage", "피해량",
		"ui_taken", "받은 피해",
		"ui_deaths", "사망",
		"ui_revives", "부활",
		"ui_chests", "상자",
		"ui_powerups", "파워업",
		"ui_stats_row", "{0}   처치 {1} · 피해량 {2} / 받은 피해 {3} · 사망 {4} · 부활 {5} · 상자 {6} · 파워업 {7}",
		"ui_stats_labels", "체력\n보호막\n피해 감소\n공격력\n치명타\n공격 간격\n속도\n최대 피해",
		"ui_achievements", "도전 과제",
		"ui_vanilla_achievements", "바닐라 도전 과제",
		"ui_replayable_achievements", "리플레이어블 도전 과제",
		"ui_replayable_challenges", "리플레이어블 도전 · 로컬 진행도 · F7: 닫기",
		"ui_achievement_unlocked", "도전 과제 달성: {0}",
		"ui_invite_friends", "친구 초대",
		"ui_beds_night", "침대는 밤에만 사용할 수 있습니다.",
		"ui_sleeping", "자는 중… 모두가 자면 밤이 7배 빠르게 흐릅니다. {0} 또는 이동 키로 깨어납니다.",
		"ui_return_lobby_cancelled", "로비로 돌아가기가 취소되었습니다.",
		"ui_return_lobby_countdown", "{0}초 후 같은 로비로 돌아갑니다…",
		"ui_joining_world", "진행 중인 월드에 참가하는 중…",
		"ui_public_join_closed", "공개 참가가 닫혔습니다. 현재 플레이어는 연결된 상태로 유지됩니다.",
		"ui_no_steam_lobby", "이 런에 사용할 Steam 로비가 없습니다.",
		"ui_host_only_change", "호스트만 호스팅 설정을 변경할 수 있습니다.",
		"ui_host_settings_updated", "호스팅 설정을 업데이트했습니다.",
		"ui_world_saved", "월드 설정을 저장했습니다.",
		"ui_world_save_failed", "월드 설정을 저장하지 못했습니다.",
		"ui_incorrect_password", "비밀번호가 올바르지 않습니다.",
		"ui_world_deleted", "월드를 삭제했습니다. 복구용 사본은 Saves/Trash로 이동했습니다.",
		"ui_world_delete_failed", "월드를 삭제하지 못했습니다.",
		"ui_public_room_created", "공개 방을 만들었습니다.",
		"ui_friend_room_created", "친구/초대 전용 방을 만들었습니다.",
		"ui_surface_available", "동굴을 탐험하는 동안 지상으로 돌아갈 수 있습니다.",
		"ui_unconscious", "의식을 잃습니다…",
		"ui_surface_wake", "동굴 밖에서 깨어났습니다. 체력과 배고픔을 잃었습니다.",
		"ui_terrain_corrected", "지형 움푹 파임을 수정했습니다.",
		"ui_third_person_on", "3인칭 카메라 켜짐 ({0})",
		"ui_third_person_off", "1인칭 카메라 켜짐 ({0})",
		"ui_contract_complete", "계약 완료: {0}  +{1} 골드",
		"ui_host_modifiers_updated", "호스트가 월드 설정을 업데이트했습니다.",
		"ui_floor_recovery", "지면 복구 기능이 플레이어를 단단한 지형으로 돌려보냈습니다.",
		"ui_victory_continue", "승리했습니다! 섬으로 돌아와 계속 플레이할 수 있습니다.",
		"ui_blood_moon", "블러드 문",
		"ui_blood_moon_tonight", "오늘 밤 블러드 문",
		"ui_blood_moon_active_hint", "해가 지면 더 강한 적들이 사냥을 시작합니다.",
		"ui_blood_moon_prepare_hint", "해 지기 전에 준비하세요 — 적들이 더 강해집니다.",
		"ui_mythical_stacks_max", "신화 중첩: {0}/{1} (최대)",
		"ui_mythical_stacks_next", "신화 중첩: {0}/{1} → {2}/{1}",
		"ui_mythical_stacks", "신화 중첩: {0}",
		"ui_effect_stack", "효과 중첩 {0} → {1}",
		"contract_kill_weak", "약한 적 3마리 처치",
		"contract_gather_coal_iron", "석탄과 철 모으기",
		"contract_gather_fir", "전나무 목재 모으기",
		"contract_complete_totem", "배틀 토템 완료",
		"contract_kill_moderate", "중간 단계 적 3마리 처치",
		"contract_gather_adamantite", "아다만타이트 모으기",
		"contract_gather_oak", "참나무 목재 모으기",
		"contract_complete_epic", "에픽 배틀 토템 완료",
		"contract_kill_hard", "강한 적 3마리 처치",
		"contract_gather_obamium", "오바미움 모으기",
		"contract_gather_dark_oak", "다크 오크 목재 모으기",
		"achievement_impossible_name", "어떻게?? 이게 불가능해?!",
		"achievement_impossible_desc", "불가능 난이도로 게임을 클리어하세요.",
		"achievement_rich_name", "부자",
		"achievement_rich_desc", "유료 신화 상자를 처음 여세요.",
		"achievement_golitah_name", "동굴이 진동한다..",
		"achievement_golitah_desc", "골리앗을 처치하세요.",
		"achievement_overpowered_name", "압도적",
		"achievement_overpowered_desc", "한 런에서 6종의 신화 파워업을 모두 획득하세요.",
		"achievement_epic_name", "에픽",
		"achievement_epic_desc", "에픽 배틀 토템을 완료하세요.",
		"achievement_impossible_fast_name", "불가능한 질주",
		"achievement_impossible_fast_desc", "12일 이내에 불가능 난이도를 클리어하세요.",
		"achievement_towers_name", "탑은 이제 그만",
		"achievement_towers_desc", "한 런에서 일반 배틀 토템을 모두 완료하세요.",
		"achievement_woodcutter_name", "전문 목재꾼",
		"achievement_woodcutter_desc", "모든 종류의 목재를 한 번에 소지하세요.",
		"achievement_contractor_name", "계약자",
		"achievement_contractor_desc", "월드 계약 10개를 완료하세요.",
		"achievement_golden_touch_name", "황금의 손길",
		"achievement_golden_touch_desc", "황금 고블린을 처치하세요.",
		"mod_infinite_coins", "코인 무한",
		"mod_infinite_coins_desc", "상자와 상점을 무료로 이용하며 표시 코인이 사실상 무제한입니다.",
		"mod_friendly_villagers", "우호적인 주민",
		"mod_friendly_villagers_desc", "때려도 주민이 평화롭게 유지됩니다. 다른 몬스터는 적대적입니다.",
		"mod_resource_bounty", "자원 풍요",
		"mod_resource_bounty_desc", "나무·바위·광석이 일반 획득량의 2배를 줍니다.",
		"mod_protected_builds", "건축물 보호",
		"mod_protected_builds_desc", "적의 공격이 플레이어 건축물에 피해를 주지 않습니다.",
		"mod_no_hunger", "배고픔 없음",
		"mod_no_hunger_desc", "배고픔이 줄지 않으며 체력·스태미나 규칙은 그대로입니다.",
		"mod_epic_world", "에픽 월드",
		"mod_epic_world_desc", "에픽 배틀 토템과 신화 빨간 파워업 상자가 훨씬 자주 등장합니다.",
		"ui_locked_room", "[잠김] {0}",
		"ui_world_row", "{0}  •  {1}일차  •  {2} {3}  •  {4}시간 {5:00}분  •  시드 {6}",
		"difficulty_impossible", "불가능",
		"ui_saved_world_ready", "저장된 월드가 {0} 방으로 준비되었습니다. 모두 로비에 들어오면 게임 시작을 누르세요.",
		"ui_access_public", "공개",
		"ui_access_friends", "친구/초대 전용",
		"ui_free_chest_creative", "상자 열기\n<size=75%>크리에이티브에서는 무료",
		"ui_free_chest_world", "상자 열기\n<size=75%>이 월드에서는 무료",
		"ui_no_recent_errors", "최근 BepInEx 오류가 없습니다.",
		"ui_recent_errors", "최근 오류 (최신 {0}개):",
		"ui_mod_list_unavailable", "모드 목록을 불러올 수 없습니다: {0}",
		"ui_stats_player_fallback", "플레이어 {0}",
		"ui_achievements_tab_replayable", "Muck Replayable ({0}/{1})",
		"ui_achievements_tab_steam", "Steam ({0}/{1})",
		"ui_achievements_tab_steam_plain", "Steam",
		"ui_steam_achievements_hint", "Muck Steam 도전 과제 · 읽기 전용 · F7: 닫기",
		"ui_steam_achievements_unavailable", "Steam 도전 과제를 불러올 수 없습니다. Steam이 실행 중인지 확인하세요.",
		"ui_achievement_unlocked_on", "{0} 달성",
		"ui_achievement_status_unlocked", "달성",
		"ui_achievement_status_locked", "잠김",
		"ui_achievement_progress", "진행도 {0}/{1}",
		"ui_achievement_toast_header", "도전 과제 달성",
		"ui_on", "켜짐",
		"ui_off", "꺼짐");
	/// <summary>
	/// Per-language fallbacks for Text keys whose array stops short of that language's index, which
	/// covers the keys built with A for Italian through Hindi. T reads this table only after the
	/// array misses or holds a blank, so an entry here never overrides a present array value.
	/// Example: "it" is index 13 and "quit" has 13 values (indexes 0 to 12), so T("quit") under
	/// Italian returns "Esci" from this table.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string, string>> AdditionalText = new(StringComparer.OrdinalIgnoreCase)
	{
		["it"] = L(
			"customize", "Personalizza",
			"multiplayer", "Multigiocatore",
			"title", "Muck Reforged",
			"lobbies", "Lobby",
			"saves", "Salvataggi",
			"language", "Lingua",
			"automatic", "Automatico (sistema)",
			"start_game", "Avvia partita",
			"host_lobby", "Crea lobby",
			"settings", "Impostazioni",
			"achievements", "Obiettivi",
			"about", "Informazioni",
			"quit", "Esci",
			"lobby_id", "ID lobby",
			"back", "Indietro",
			"ready", "Pronto",
			"leave_lobby", "Lascia lobby",
			"invite_friends", "Invita amici",
			"refresh", "Aggiorna",
			"quick_join", "Accesso rapido",
			"public_host", "Crea lobby pubblica",
			"friends_host", "Crea lobby per amici",
			"private_host", "Crea lobby su invito",
			"join", "Entra",
			"players", "giocatori",
			"slot", "Slot",
			"save_now", "Salva ora",
			"continue", "Continua come host",
			"empty", "Vuoto",
			"close", "Chiudi [F6]",
			"saved", "Partita salvata",
			"host_only", "Solo l'host può salvare il mondo",
			"no_lobbies", "Nessuna lobby pubblica compatibile",
			"lobby_disabled", "Il browser delle lobby è disattivato nella configurazione.",
			"save_help", "F5: salva slot attivo    F9: continua slot attivo    Salvataggio automatico: {0}s",
			"day", "Giorno",
			"seed", "seme",
			"lobby_refresh_failed", "Aggiornamento delle lobby non riuscito: ",
			"lobby_created", "Lobby creata.",
			"lobby_create_failed", "Impossibile creare la lobby: "),
		["nl"] = L(
			"customize", "Aanpassen",
			"multiplayer", "Multiplayer",
			"title", "Muck Reforged",
			"lobbies", "Lobby's",
			"saves", "Opgeslagen spellen",
			"language", "Taal",
			"automatic", "Automatisch (systeem)",
			"start_game", "Spel starten",
			"host_lobby", "Lobby maken",
			"settings", "Instellingen",
			"achievements", "Prestaties",
			"about", "Info",
			"quit", "Afsluiten",
			"lobby_id", "Lobby-ID",
			"back", "Terug",
			"ready", "Gereed",
			"leave_lobby", "Lobby verlaten",
			"invite_friends", "Vrienden uitnodigen",
			"refresh", "Vernieuwen",
			"quick_join", "Snel deelnemen",
			"public_host", "Openbare lobby maken",
			"friends_host", "Lobby voor vrienden maken",
			"private_host", "Lobby op uitnodiging maken",
			"join", "Deelnemen",
			"players", "spelers",
			"slot", "Slot",
			"save_now", "Nu opslaan",
			"continue", "Doorgaan als host",
			"empty", "Leeg",
			"close", "Sluiten [F6]",
			"saved", "Spel opgeslagen",
			"host_only", "Alleen de host kan de wereld opslaan",
			"no_lobbies", "Geen compatibele openbare lobby's",
			"lobby_disabled", "De lobbybrowser is uitgeschakeld in de configuratie.",
			"save_help", "F5: actief slot opslaan    F9: actief slot voortzetten    Automatisch opslaan: {0}s",
			"day", "Dag",
			"seed", "seed",
			"lobby_refresh_failed", "Vernieuwen van lobby's mislukt: ",
			"lobby_created", "Lobby gemaakt.",
			"lobby_create_failed", "Lobby maken mislukt: "),
		["uk"] = L(
			"customize", "Налаштувати",
			"multiplayer", "Мультиплеєр",
			"title", "Muck Reforged",
			"lobbies", "Лобі",
			"saves", "Збереження",
			"language", "Мова",
			"automatic", "Автоматично (система)",
			"start_game", "Почати гру",
			"host_lobby", "Створити лобі",
			"settings", "Налаштування",
			"achievements", "Досягнення",
			"about", "Про гру",
			"quit", "Вийти",
			"lobby_id", "ID лобі",
			"back", "Назад",
			"ready", "Готово",
			"leave_lobby", "Покинути лобі",
			"invite_friends", "Запросити друзів",
			"refresh", "Оновити",
			"quick_join", "Швидке приєднання",
			"public_host", "Створити публічне лобі",
			"friends_host", "Створити лобі для друзів",
			"private_host", "Створити лобі за запрошенням",
			"join", "Приєднатися",
			"players", "гравців",
			"slot", "Слот",
			"save_now", "Зберегти зараз",
			"continue", "Продовжити як хост",
			"empty", "Порожньо",
			"close", "Закрити [F6]",
			"saved", "Гру збережено",
			"host_only", "Лише хост може зберегти світ",
			"no_lobbies", "Немає сумісних публічних лобі",
			"lobby_disabled", "Браузер лобі вимкнено в налаштуваннях.",
			"save_help", "F5: зберегти активний слот    F9: продовжити активний слот    Автозбереження: {0}с",
			"day", "День",
			"seed", "сід",
			"lobby_refresh_failed", "Не вдалося оновити лобі: ",
			"lobby_created", "Лобі створено.",
			"lobby_create_failed", "Не вдалося створити лобі: "),
		["cs"] = L(
			"customize", "Přizpůsobit",
			"multiplayer", "Multiplayer",
			"title", "Muck Reforged",
			"lobbies", "Lobby",
			"saves", "Uložené hry",
			"language", "Jazyk",
			"automatic", "Automaticky (systém)",
			"start_game", "Spustit hru",
			"host_lobby", "Vytvořit lobby",
			"settings", "Nastavení",
			"achievements", "Úspěchy",
			"about", "O hře",
			"quit", "Ukončit",
			"lobby_id", "ID lobby",
			"back", "Zpět",
			"ready", "Připraven",
			"leave_lobby", "Opustit lobby",
			"invite_friends", "Pozvat přátele",
			"refresh", "Obnovit",
			"quick_join", "Rychlé připojení",
			"public_host", "Vytvořit veřejnou lobby",
			"friends_host", "Vytvořit lobby pro přátele",
			"private_host", "Vytvořit lobby na pozvání",
			"join", "Připojit se",
			"players", "hráčů",
			"slot", "Slot",
			"save_now", "Uložit nyní",
			"continue", "Pokračovat jako hostitel",
			"empty", "Prázdné",
			"close", "Zavřít [F6]",
			"saved", "Hra uložena",
			"host_only", "Svět může uložit pouze hostitel",
			"no_lobbies", "Žádné kompatibilní veřejné lobby",
			"lobby_disabled", "Prohlížeč lobby je v konfiguraci vypnutý.",
			"save_help", "F5: uložit aktivní slot    F9: pokračovat v aktivním slotu    Automatické ukládání: {0}s",
			"day", "Den",
			"seed", "seed",
			"lobby_refresh_failed", "Obnovení lobby se nezdařilo: ",
			"lobby_created", "Lobby vytvořena.",
			"lobby_create_failed", "Lobby se nepodařilo vytvořit: "),
		["hu"] = L(
			"customize", "Testreszabás",
			"multiplayer", "Többjátékos",
			"title", "Muck Reforged",
			"lobbies", "Lobbik",
			"saves", "Mentések",
			"language", "Nyelv",
			"automatic", "Automatikus (rendszer)",
			"start_game", "Játék indítása",
			"host_lobby", "Lobby létrehozása",
			"settings", "Beállítások",
			"achievements", "Teljesítmények",
			"about", "Névjegy",
			"quit", "Kilépés",
			"lobby_id", "Lobbyazonosító",
			"back", "Vissza",
			"ready", "Kész",
			"leave_lobby", "Kilépés a lobbyból",
			"invite_friends", "Barátok meghívása",
			"refresh", "Frissítés",
			"quick_join", "Gyors csatlakozás",
			"public_host", "Nyilvános lobby létrehozása",
			"friends_host", "Baráti lobby létrehozása",
			"private_host", "Meghívásos lobby létrehozása",
			"join", "Csatlakozás",
			"players", "játékos",
			"slot", "Hely",
			"save_now", "Mentés most",
			"continue", "Folytatás házigazdaként",
			"empty", "Üres",
			"close", "Bezárás [F6]",
			"saved", "Játék mentve",
			"host_only", "Csak a házigazda mentheti a világot",
			"no_lobbies", "Nincs kompatibilis nyilvános lobby",
			"lobby_disabled", "A lobbyböngésző le van tiltva a beállításokban.",
			"save_help", "F5: aktív hely mentése    F9: aktív hely folytatása    Automatikus mentés: {0} mp",
			"day", "Nap",
			"seed", "világmag",
			"lobby_refresh_failed", "A lobbik frissítése sikertelen: ",
			"lobby_created", "Lobby létrehozva.",
			"lobby_create_failed", "A lobby létrehozása sikertelen: "),
		["ro"] = L(
			"customize", "Personalizare",
			"multiplayer", "Multiplayer",
			"title", "Muck Reforged",
			"lobbies", "Lobby-uri",
			"saves", "Salvări",
			"language", "Limbă",
			"automatic", "Automat (sistem)",
			"start_game", "Începe jocul",
			"host_lobby", "Creează lobby",
			"settings", "Setări",
			"achievements", "Realizări",
			"about", "Despre",
			"quit", "Ieșire",
			"lobby_id", "ID lobby",
			"back", "Înapoi",
			"ready", "Gata",
			"leave_lobby", "Părăsește lobby-ul",
			"invite_friends", "Invită prieteni",
			"refresh", "Reîmprospătează",
			"quick_join", "Alăturare rapidă",
			"public_host", "Creează lobby public",
			"friends_host", "Creează lobby pentru prieteni",
			"private_host", "Creează lobby doar cu invitație",
			"join", "Alătură-te",
			"players", "jucători",
			"slot", "Slot",
			"save_now", "Salvează acum",
			"continue", "Continuă ca gazdă",
			"empty", "Gol",
			"close", "Închide [F6]",
			"saved", "Joc salvat",
			"host_only", "Doar gazda poate salva lumea",
			"no_lobbies", "Niciun lobby public compatibil",
			"lobby_disabled", "Browserul de lobby-uri este dezactivat în configurație.",
			"save_help", "F5: salvează slotul activ    F9: continuă slotul activ    Salvare automată: {0}s",
			"day", "Ziua",
			"seed", "sămânță",
			"lobby_refresh_failed", "Actualizarea lobby-urilor a eșuat: ",
			"lobby_created", "Lobby creat.",
			"lobby_create_failed", "Lobby-ul nu a putut fi creat: "),
		["id"] = L(
			"customize", "Kustomisasi",
			"multiplayer", "Multipemain",
			"title", "Muck Reforged",
			"lobbies", "Lobi",
			"saves", "Simpanan",
			"language", "Bahasa",
			"automatic", "Otomatis (sistem)",
			"start_game", "Mulai permainan",
			"host_lobby", "Buat lobi",
			"settings", "Pengaturan",
			"achievements", "Pencapaian",
			"about", "Tentang",
			"quit", "Keluar",
			"lobby_id", "ID lobi",
			"back", "Kembali",
			"ready", "Siap",
			"leave_lobby", "Tinggalkan lobi",
			"invite_friends", "Undang teman",
			"refresh", "Segarkan",
			"quick_join", "Gabung cepat",
			"public_host", "Buat lobi publik",
			"friends_host", "Buat lobi teman",
			"private_host", "Buat lobi khusus undangan",
			"join", "Gabung",
			"players", "pemain",
			"slot", "Slot",
			"save_now", "Simpan sekarang",
			"continue", "Lanjutkan sebagai host",
			"empty", "Kosong",
			"close", "Tutup [F6]",
			"saved", "Permainan disimpan",
			"host_only", "Hanya host yang dapat menyimpan dunia",
			"no_lobbies", "Tidak ada lobi publik yang kompatibel",
			"lobby_disabled", "Penjelajah lobi dinonaktifkan di konfigurasi.",
			"save_help", "F5: simpan slot aktif    F9: lanjutkan slot aktif    Simpan otomatis: {0}d",
			"day", "Hari",
			"seed", "benih",
			"lobby_refresh_failed", "Gagal menyegarkan lobi: ",
			"lobby_created", "Lobi dibuat.",
			"lobby_create_failed", "Tidak dapat membuat lobi: "),
		["vi"] = L(
			"customize", "Tùy chỉnh",
			"multiplayer", "Nhiều người chơi",
			"title", "Muck Reforged",
			"lobbies", "Sảnh",
			"saves", "Bản lưu",
			"language", "Ngôn ngữ",
			"automatic", "Tự động (hệ thống)",
			"start_game", "Bắt đầu trò chơi",
			"host_lobby", "Tạo sảnh",
			"settings", "Cài đặt",
			"achievements", "Thành tựu",
			"about", "Giới thiệu",
			"quit", "Thoát",
			"lobby_id", "ID sảnh",
			"back", "Quay lại",
			"ready", "Sẵn sàng",
			"leave_lobby", "Rời sảnh",
			"invite_friends", "Mời bạn bè",
			"refresh", "Làm mới",
			"quick_join", "Tham gia nhanh",
			"public_host", "Tạo sảnh công khai",
			"friends_host", "Tạo sảnh bạn bè",
			"private_host", "Tạo sảnh chỉ mời",
			"join", "Tham gia",
			"players", "người chơi",
			"slot", "Ô",
			"save_now", "Lưu ngay",
			"continue", "Tiếp tục với vai trò chủ phòng",
			"empty", "Trống",
			"close", "Đóng [F6]",
			"saved", "Đã lưu trò chơi",
			"host_only", "Chỉ chủ phòng có thể lưu thế giới",
			"no_lobbies", "Không có sảnh công khai tương thích",
			"lobby_disabled", "Trình duyệt sảnh đã bị tắt trong cấu hình.",
			"save_help", "F5: lưu ô hiện tại    F9: tiếp tục ô hiện tại    Tự động lưu: {0} giây",
			"day", "Ngày",
			"seed", "hạt giống",
			"lobby_refresh_failed", "Không thể làm mới sảnh: ",
			"lobby_created", "Đã tạo sảnh.",
			"lobby_create_failed", "Không thể tạo sảnh: "),
		["th"] = L(
			"customize", "ปรับแต่ง",
			"multiplayer", "ผู้เล่นหลายคน",
			"title", "Muck Reforged",
			"lobbies", "ล็อบบี้",
			"saves", "บันทึก",
			"language", "ภาษา",
			"automatic", "อัตโนมัติ (ระบบ)",
			"start_game", "เริ่มเกม",
			"host_lobby", "สร้างล็อบบี้",
			"settings", "การตั้งค่า",
			"achievements", "ความสำเร็จ",
			"about", "เกี่ยวกับ",
			"quit", "ออก",
			"lobby_id", "ID ล็อบบี้",
			"back", "กลับ",
			"ready", "พร้อม",
			"leave_lobby", "ออกจากล็อบบี้",
			"invite_friends", "เชิญเพื่อน",
			"refresh", "รีเฟรช",
			"quick_join", "เข้าร่วมด่วน",
			"public_host", "สร้างล็อบบี้สาธารณะ",
			"friends_host", "สร้างล็อบบี้สำหรับเพื่อน",
			"private_host", "สร้างล็อบบี้แบบเชิญเท่านั้น",
			"join", "เข้าร่วม",
			"players", "ผู้เล่น",
			"slot", "สล็อต",
			"save_now", "บันทึกตอนนี้",
			"continue", "เล่นต่อในฐานะโฮสต์",
			"empty", "ว่าง",
			"close", "ปิด [F6]",
			"saved", "บันทึกเกมแล้ว",
			"host_only", "เฉพาะโฮสต์เท่านั้นที่บันทึกโลกได้",
			"no_lobbies", "ไม่พบล็อบบี้สาธารณะที่เข้ากันได้",
			"lobby_disabled", "เบราว์เซอร์ล็อบบี้ถูกปิดใช้งานในการตั้งค่า",
			"save_help", "F5: บันทึกสล็อตปัจจุบัน    F9: เล่นต่อสล็อตปัจจุบัน    บันทึกอัตโนมัติ: {0} วินาที",
			"day", "วันที่",
			"seed", "ซีด",
			"lobby_refresh_failed", "รีเฟรชล็อบบี้ไม่สำเร็จ: ",
			"lobby_created", "สร้างล็อบบี้แล้ว",
			"lobby_create_failed", "สร้างล็อบบี้ไม่สำเร็จ: "),
		["hi"] = L(
			"customize", "अनुकूलित करें",
			"multiplayer", "मल्टीप्लेयर",
			"title", "Muck Reforged",
			"lobbies", "लॉबी",
			"saves", "सेव",
			"language", "भाषा",
			"automatic", "स्वचालित (सिस्टम)",
			"start_game", "खेल शुरू करें",
			"host_lobby", "लॉबी बनाएँ",
			"settings", "सेटिंग्स",
			"achievements", "उपलब्धियाँ",
			"about", "परिचय",
			"quit", "बाहर निकलें",
			"lobby_id", "लॉबी ID",
			"back", "वापस",
			"ready", "तैयार",
			"leave_lobby", "लॉबी छोड़ें",
			"invite_friends", "दोस्तों को आमंत्रित करें",
			"refresh", "रीफ़्रेश",
			"quick_join", "जल्दी शामिल हों",
			"public_host", "सार्वजनिक लॉबी बनाएँ",
			"friends_host", "दोस्तों की लॉबी बनाएँ",
			"private_host", "केवल आमंत्रण वाली लॉबी बनाएँ",
			"join", "शामिल हों",
			"players", "खिलाड़ी",
			"slot", "स्लॉट",
			"save_now", "अभी सेव करें",
			"continue", "होस्ट के रूप में जारी रखें",
			"empty", "खाली",
			"close", "बंद करें [F6]",
			"saved", "खेल सेव हो गया",
			"host_only", "केवल होस्ट दुनिया को सेव कर सकता है",
			"no_lobbies", "कोई संगत सार्वजनिक लॉबी नहीं",
			"lobby_disabled", "कॉन्फ़िगरेशन में लॉबी ब्राउज़र बंद है।",
			"save_help", "F5: सक्रिय स्लॉट सेव करें    F9: सक्रिय स्लॉट जारी रखें    ऑटोसेव: {0} सेकंड",
			"day", "दिन",
			"seed", "सीड",
			"lobby_refresh_failed", "लॉबी रीफ़्रेश नहीं हो सकी: ",
			"lobby_created", "लॉबी बन गई।",
			"lobby_create_failed", "लॉबी नहीं बनाई जा सकी: ")
	};
	/// <summary>
	/// Translation state for each TextMeshPro label: its source text, last written output, bound
	/// key, revision, font and optional translator. ConditionalWeakTable does not keep its keys
	/// alive, so entries go away with the label objects. TranslateLabel creates entries, and the
	/// scan removes them for labels that stop qualifying.
	/// </summary>
	private static readonly ConditionalWeakTable<TMP_Text, LocalizedTextState> TmpSources = new();
	/// <summary>
	/// The same kind of state for legacy UnityEngine.UI.Text labels. Only ApplyToLoadedText uses
	/// it, and it never holds a bound key.
	/// </summary>
	private static readonly ConditionalWeakTable<Text, LocalizedTextState> LegacySources = new();
	/// <summary>
	/// Entries read from the .cfg files, keyed by canonical language code. Inner keys are either
	/// catalog keys (read by T) or English display text (read by TranslatePlainValue), both
	/// compared case-insensitively. LoadExternalDictionaries clears and refills it.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string, string>> ExternalDictionaries = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Snapshot of a label as it looked when last scanned. ScanUnchanged compares it with the live
	/// label to skip work, and only RememberScan writes its fields.
	/// </summary>
	private sealed class ScanDecision
	{
		internal string? Text;
		internal Transform? Parent;
		internal Object? Font;
		/// <summary>
		/// Time.unscaledTime when the snapshot was taken, so the 20-second recheck window keeps
		/// running while Time.timeScale is 0.
		/// </summary>
		internal float CheckedAt;
		/// <summary>
		/// -1 never equals Revision, which starts at 0 and only increases, so a fresh entry cannot
		/// match before RememberScan stamps it.
		/// </summary>
		internal int Revision = -1;
	}
	/// <summary>
	/// Keyed by Component so TMP and legacy labels share one table; weak keys let snapshots
	/// disappear with their labels.
	/// </summary>
	private static readonly ConditionalWeakTable<Component, ScanDecision> ScanDecisions = new();
	/// <summary>
	/// Unscaled time before which Tick returns at once. It starts at 0, so the first Tick scans
	/// immediately.
	/// </summary>
	private static float nextRefresh;
	/// <summary>
	/// True only while SetLanguage writes the config entry itself. The SettingChanged handler from
	/// Initialize checks it, so that write does not re-enter SetLanguage.
	/// </summary>
	private static bool changingSetting;
	/// <summary>
	/// Position in Codes of the active language and the column T reads in Text arrays; it is 0
	/// (English) until SetLanguage runs.
	/// </summary>
	internal static int LanguageIndex { get; private set; }
	/// <summary>
	/// Increases by one on every SetLanguage call. Scan snapshots and label states stamped with an
	/// older value count as stale, so each label is translated again on the next pass.
	/// </summary>
	internal static int Revision { get; private set; }
	/// <summary>
	/// True when the request was empty, "auto" or "system". The active language then came from
	/// AutoCode, and "auto", not the resolved code, is what gets persisted.
	/// </summary>
	internal static bool Automatic { get; private set; }
	/// <summary>
	/// Clamped so an out-of-range LanguageIndex can never make this property throw.
	/// </summary>
	internal static string CurrentCode => Codes[Mathf.Clamp(LanguageIndex, 0, Codes.Length - 1)];

	/// <summary>
	/// Startup entry point. The files are loaded before SetLanguage so the first label scan already
	/// sees file overrides, and persist false keeps startup from writing the config. Each call adds
	/// another SettingChanged handler.
	/// </summary>
	internal static void Initialize()
	{
		LoadExternalDictionaries();
		SetLanguage(Plugin.Settings.Language.Value, persist: false);
		// Catalog gaps are only logged, with at most the first 12 listed, and never stop startup.
		var issues = ValidateCatalog();
		if (issues.Length > 0)
		{
			Plugin.Log.LogWarning("Localization catalog has " + issues.Length + " missing entries: " + string.Join(", ", issues.Take(12)));
		}
		else
		{
			Plugin.Log.LogInfo("Localization catalog validated: " + Codes.Length + " languages × " + Text.Count + " core strings; " + (SupplementalKorean.Count + UiKorean.Count) + " supplemental Korean strings.");
		}
		// Re-applies the language when the config entry changes by any other route.
		// changingSetting suppresses this during SetLanguage's own write, which would otherwise
		// run the whole language switch and rescan a second time.
		Plugin.Settings.Language.SettingChanged += (_, _) =>
		{
			if (!changingSetting)
			{
				SetLanguage(Plugin.Settings.Language.Value, persist: false);
			}
		};
	}

	/// <summary>
	/// Resolves a requested code and makes it active. NormalizeCode maps aliases and unknown codes,
	/// "auto" is resolved through the system culture, and the setting is written only when persist
	/// is true. Example: "pt_PT" becomes "pt-PT", then "pt-BR", index 8. Every call also reselects
	/// the font, increments Revision and rescans every loaded label, so it is a heavy call even
	/// when the language does not change.
	/// </summary>
	internal static void SetLanguage(string? code, bool persist = true)
	{
		var requested = NormalizeCode(code);
		Automatic = string.Equals(requested, "auto", StringComparison.OrdinalIgnoreCase);
		if (Automatic)
		{
			requested = AutoCode();
		}
		// The match ignores case because AutoCode can return a culture's short code in whatever
		// casing the culture name used. A miss (-1) falls back to English; NormalizeCode and
		// AutoCode both return members of Codes, so this is only a backstop.
		var found = Array.FindIndex(Codes, value => value.Equals(requested, StringComparison.OrdinalIgnoreCase));
		LanguageIndex = found < 0 ? 0 : found;
		if (persist)
		{
			// The flag is reset in finally, so an exception thrown by a setting handler cannot
			// leave the SettingChanged handler switched off for good.
			changingSetting = true;
			try
			{
				Plugin.Settings.Language.Value = Automatic ? "auto" : Codes[LanguageIndex];
			}
			finally
			{
				changingSetting = false;
			}
		}
		// Runs before the rescan so that FontFallbackService.Apply, called for each label during
		// the scan, already uses the new language's font.
		FontFallbackService.SelectLanguage(CurrentCode);
		// Must come before ApplyToLoadedText. Without the bump, ScanUnchanged and TranslateLabel's
		// cache would treat every label as current and leave old-language text on screen.
		Revision++;
		ApplyToLoadedText();
		Plugin.Log.LogInfo("Language set to " + (Automatic ? "auto → " : "") + CurrentCode);
	}

	/// <summary>
	/// Resolves a catalog key for the active language. The order is: the language's dictionary
	/// file, then UiEnglish, then SupplementalEnglish (both with Korean overrides only for "ko"),
	/// then the Text array column, then AdditionalText, then the English column. An unknown key
	/// comes back as the key itself, so T("no_such_key") returns "no_such_key" and a gap shows on
	/// screen instead of throwing.
	/// </summary>
	internal static string T(string key)
	{
		// A file line such as quit=... overrides every built-in table for that language; its value
		// passes through NormalizeRichText again on the way out.
		if (TryExternal(CurrentCode, key, out var custom))
		{
			return NormalizeRichText(custom);
		}
		if (UiEnglish.TryGetValue(key, out var ui))
		{
			// Only Korean has translations for this table; every other language, including
			// Japanese, gets the English template.
			return CurrentCode == "ko" && UiKorean.TryGetValue(key, out var uiKorean) ? uiKorean : ui;
		}
		if (SupplementalEnglish.TryGetValue(key, out var english))
		{
			return CurrentCode == "ko" && SupplementalKorean.TryGetValue(key, out var korean) ? korean : english;
		}
		// A key absent from Text, or an empty array, falls back to the key itself.
		if (!Text.TryGetValue(key, out var values) || values is null || values.Length == 0)
		{
			return key;
		}
		// Blank array entries count as absent, so they fall through to AdditionalText and then to
		// English.
		if (LanguageIndex < values.Length && !string.IsNullOrWhiteSpace(values[LanguageIndex]))
		{
			return values[LanguageIndex];
		}
		// Reached for languages past the array's end or for blank entries; Italian through Hindi
		// read their AdditionalText entry here.
		if (AdditionalText.TryGetValue(CurrentCode, out var extra) &&
			extra.TryGetValue(key, out var fallback) &&
			!string.IsNullOrWhiteSpace(fallback))
		{
			return fallback;
		}
		// The last resort is the English column, index 0.
		return values[0];
	}

	/// <summary>
	/// Public wrapper over TranslateValue, the same rich-text-aware translation the label scan
	/// uses, for callers holding strings rather than labels. Under English it returns the text
	/// unchanged apart from colon-style tag normalization.
	/// </summary>
	internal static string TranslateRuntime(string? value)
	{
		return TranslateValue(value);
	}

	/// <summary>
	/// Looks only at the active language's dictionary file, never at the built-in tables. It
	/// returns false when there is no file for the language, the key is blank or its translation is
	/// blank, and text is null in that case.
	/// </summary>
	internal static bool TryCaptionOverride(string key, out string text)
	{
		return TryExternal(CurrentCode, key, out text);
	}

	/// <summary>
	/// Formats T(key) with the given arguments using the invariant culture, so decimals print with
	/// '.' in every language. With no arguments the template is returned as is, so literal braces
	/// survive. A format failure returns the unformatted template. Example:
	/// Ui("ui_contract_complete", "Gather fir wood", 50) in English gives "Contract complete:
	/// Gather fir wood  +50 gold".
	/// </summary>
	internal static string Ui(string key, params object?[] args)
	{
		var text = T(key);
		if (args is null || args.Length == 0)
		{
			return text;
		}
		try
		{
			return string.Format(CultureInfo.InvariantCulture, text, args);
		}
		catch
		{
			return text;
		}
	}

	/// <summary>
	/// The key is trimmed before lookup, and the code must equal a canonical Codes entry, ignoring
	/// case. Blank codes, blank keys and blank translations all count as no match and leave value
	/// null.
	/// </summary>
	private static bool TryExternal(string code, string key, out string value)
	{
		value = null!;
		if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(key))
		{
			return false;
		}
		return ExternalDictionaries.TryGetValue(code, out var dictionary) &&
			dictionary.TryGetValue(key.Trim(), out value!) &&
			!string.IsNullOrWhiteSpace(value);
	}

	/// <summary>
	/// Reads code-named .cfg files, one key=translation pair per line, into ExternalDictionaries.
	/// Blank lines and lines starting with #, ; or // are skipped. So are lines with no '=' outside
	/// a tag or with an empty left side. Later lines replace earlier ones with the same key,
	/// ignoring case.
	/// </summary>
	private static void LoadExternalDictionaries()
	{
		// Cleared first, so a repeated call replaces earlier results instead of merging with them.
		ExternalDictionaries.Clear();
		// The folder lives under the BepInEx config path. If it does not exist there are no
		// overrides, and T uses only the built-in tables.
		var directory = Path.Combine(Paths.ConfigPath, "RALRIVO.Muck.Translater", "Translation");
		if (!Directory.Exists(directory))
		{
			return;
		}
		var languageCount = 0;
		var entryCount = 0;
		foreach (var path in Directory.GetFiles(directory, "*.cfg"))
		{
			// A file name maps to a language only by exact code after '_' is swapped for '-'.
			// "zh_CN.cfg" becomes zh-CN, while "kr.cfg" or "korean.cfg" is skipped because
			// NormalizeCode's aliases are not applied here. The matched Codes entry, not the
			// file's casing, becomes the dictionary key.
			var stem = Path.GetFileNameWithoutExtension(path)?.Trim().Replace('_', '-');
			var code = Codes.FirstOrDefault(value => value.Equals(stem, StringComparison.OrdinalIgnoreCase));
			if (string.IsNullOrWhiteSpace(code))
			{
				continue;
			}
			var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				foreach (var rawLine in File.ReadAllLines(path))
				{
					// Lines are trimmed first, so comment markers and separators may be indented.
					var line = rawLine?.Trim();
					if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("//"))
					{
						continue;
					}
					// The first '=' outside <...> splits the line, so rich-text attributes like
					// <size=16> can sit in the English side. A result of 0 or -1 means an empty
					// key or no separator.
					var separator = DictionarySeparator(line);
					if (separator <= 0)
					{
						continue;
					}
					// Both sides are trimmed, so spaces around '=' do not become part of the key
					// or the translation.
					var english = line[..separator].Trim();
					// Only the translation side turns a backslash followed by n or t into a real
					// newline or tab.
					var translated = line[(separator + 1)..].Trim().Replace("\\n", "\n").Replace("\\t", "\t");
					if (english.Length != 0 && translated.Length != 0)
					{
						// Both sides go through NormalizeRichText, so file keys line up with label
						// text that TranslateValue has normalized the same way; a file written
						// with <size:16> matches text using <size=16>.
						dictionary[NormalizeRichText(english)] = NormalizeRichText(translated);
					}
				}
			}
			catch (Exception ex)
			{
				// Any read error drops the whole file. The continue skips the store below, so
				// lines parsed before the error are discarded as well.
				Plugin.Log.LogWarning("Could not read translation dictionary " + Path.GetFileName(path) + ": " + ex.Message);
				continue;
			}
			// A file with no usable lines is not registered, so TryExternal finds no dictionary
			// for that language.
			if (dictionary.Count != 0)
			{
				ExternalDictionaries[code] = dictionary;
				languageCount++;
				entryCount += dictionary.Count;
			}
		}
		if (languageCount > 0)
		{
			Plugin.Log.LogInfo("Loaded " + entryCount + " custom translation entries from " + languageCount + " dictionary file(s).");
		}
	}

	/// <summary>
	/// Self-check that returns one description per gap; an empty array means complete. It reports a
	/// Codes/DisplayNames length mismatch, Korean gaps in the two supplemental tables as "ko:key",
	/// and Text keys a language cannot resolve as "code:key". Blank entries inside Text arrays are
	/// not examined. Example: if AdditionalText["it"] lacked "quit", the list would contain
	/// "it:quit".
	/// </summary>
	internal static string[] ValidateCatalog()
	{
		var missing = new List<string>();
		if (Codes.Length != DisplayNames.Length)
		{
			missing.Add("code/display-name count mismatch (" + Codes.Length + "/" + DisplayNames.Length + ")");
		}
		foreach (var key in SupplementalEnglish.Keys)
		{
			if (!SupplementalKorean.TryGetValue(key, out var translation) || string.IsNullOrWhiteSpace(translation))
			{
				missing.Add("ko:" + key);
			}
		}
		foreach (var key in UiEnglish.Keys)
		{
			if (!UiKorean.TryGetValue(key, out var translation) || string.IsNullOrWhiteSpace(translation))
			{
				missing.Add("ko:" + key);
			}
		}
		for (var index = 0; index < Codes.Length; index++)
		{
			var code = Codes[index];
			foreach (var key in Text.Keys)
			{
				// Only a language index beyond the array's end counts as a gap, so arrays from
				// AWithFallback cover every language and never report.
				if (index >= Text[key].Length &&
					(!AdditionalText.TryGetValue(code, out var extra) ||
					 !extra.TryGetValue(key, out var fallbackTranslation) ||
					 string.IsNullOrWhiteSpace(fallbackTranslation)))
				{
					missing.Add(code + ":" + key);
				}
			}
		}
		return missing.ToArray();
	}

	/// <summary>
	/// Scans loaded TextMeshPro and legacy Text labels, translates those CanTranslate accepts,
	/// applies font fallback to every scanned label and records a snapshot so the next pass can
	/// skip it. A failure on one label is logged at debug level and the scan moves on; any other
	/// failure abandons the pass quietly. Cost grows with the number of loaded labels, and Tick
	/// limits how often it runs.
	/// </summary>
	internal static void ApplyToLoadedText()
	{
		try
		{
			// FindObjectsOfTypeAll also returns inactive objects and assets. The scene check keeps
			// only objects in a loaded scene, so prefab assets are never rewritten.
			foreach (var label in Resources.FindObjectsOfTypeAll<TMP_Text>())
			{
				// Labels whose snapshot still matches are skipped before CanTranslate walks their
				// parents.
				if (label == null || !label.gameObject.scene.IsValid() || ScanUnchanged(label, label.text))
				{
					continue;
				}
				try
				{
					if (CanTranslate(label))
					{
						TranslateLabel(label);
					}
					else
					{
						// Dropping the state means that if the label later qualifies, its text at
						// that time becomes the new source; any key bound by BindLabel goes with
						// it.
						TmpSources.Remove(label);
					}
					// Font fallback runs for every scanned label, translated or not, so player
					// names and other kept text also go through FontFallbackService.Apply.
					FontFallbackService.Apply(label);
					// Recorded after any write, so the stored text is the translated one and the
					// next pass sees the label as unchanged.
					RememberScan(label, label.text);
				}
				catch (Exception ex)
				{
					Plugin.Log?.LogDebug("Localization label skipped: " + label.name + ": " + ex.Message);
				}
			}
			foreach (var label in Resources.FindObjectsOfTypeAll<Text>())
			{
				if (label == null || !label.gameObject.scene.IsValid() || ScanUnchanged(label, label.text))
				{
					continue;
				}
				try
				{
					// Legacy labels have no key binding. They always translate from their text
					// through LocalizedTextState, and they use the tag-aware translator only when
					// rich text is on.
					if (CanTranslate(label))
					{
						// State is created the first time a legacy label qualifies, so the text it
						// shows then becomes its source.
						var state = LegacySources.GetOrCreateValue(label);
						var translated = state.Translate(label.text, label.supportRichText ? TranslateValue : TranslatePlainValue);
						if (state.ShouldWrite && translated != label.text)
						{
							label.text = translated;
						}
						// Output records what the label shows after this pass. LocalizedTextState
						// compares it with the next text it is given, which the regression checks
						// rely on.
						state.Output = label.text;
					}
					else
					{
						LegacySources.Remove(label);
					}
					FontFallbackService.Apply(label);
					RememberScan(label, label.text);
				}
				catch (Exception ex)
				{
					Plugin.Log?.LogDebug("Localization legacy label skipped: " + label.name + ": " + ex.Message);
				}
			}
			// Runs once per pass, after both label loops.
			NativeMenuIntegration.Apply();
		}
		catch (Exception ex)
		{
			Plugin.Log.LogDebug("Localization scan skipped: " + ex.Message);
		}
	}

	/// <summary>
	/// True when a label matches its snapshot on language revision, parent, font and exact text,
	/// and was checked less than 20 seconds ago. The age cap means even an identical label is
	/// examined again about every 20 seconds. That picks up changes the snapshot does not record,
	/// such as components added higher in the hierarchy, which CanTranslate and IsUserText inspect.
	/// </summary>
	private static bool ScanUnchanged(Component? label, string? text)
	{
		return label != null &&
			ScanDecisions.TryGetValue(label, out var decision) &&
			decision.Revision == Revision &&
			decision.Parent == label.transform.parent &&
			decision.Font == LabelFont(label) &&
			Time.unscaledTime - decision.CheckedAt < 20.0f &&
			string.Equals(decision.Text, text, StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns the TMP font asset or the legacy font; any other component has no font and yields
	/// null.
	/// </summary>
	private static Object? LabelFont(Component? label)
	{
		return label switch { TMP_Text tmp => tmp.font, Text text => text.font, _ => null };
	}

	/// <summary>
	/// Stamps the snapshot with the current text, Revision, parent, font and unscaled time; a null
	/// label is ignored.
	/// </summary>
	private static void RememberScan(Component? label, string? text)
	{
		if (label == null)
		{
			return;
		}
		var decision = ScanDecisions.GetOrCreateValue(label);
		decision.Text = text;
		decision.Revision = Revision;
		decision.Parent = label.transform.parent;
		decision.Font = LabelFont(label);
		decision.CheckedAt = Time.unscaledTime;
	}

	/// <summary>
	/// True for text that must never be translated. That covers anything under an input field or
	/// chat box, the label PlayerLoading's name member refers to, labels in
	/// LobbyVisuals.playerNames or GameoverUI.nameText, anything under the ExtraUI player-status
	/// parent, and anything under a PlayerPing or RespawnPrefab. Parent searches include inactive
	/// objects, so a label in a hidden panel is still recognized.
	/// </summary>
	private static bool IsUserText(Component label)
	{
		// Player-authored text must remain byte-for-byte unchanged. This includes
		// chat, editable fields and player names.
		if (label.GetComponentsInParent<TMP_InputField>(true).Length != 0 ||
			label.GetComponentsInParent<InputField>(true).Length != 0 ||
			label.GetComponentsInParent<ChatBox>(true).Length != 0)
		{
			return true;
		}
		var loading = label.GetComponentsInParent<PlayerLoading>(true).FirstOrDefault();
		if (loading != null && loading.name == label) { return true; }
		var lobby = label.GetComponentsInParent<LobbyVisuals>(true).FirstOrDefault();
		if (lobby != null && lobby.playerNames != null && lobby.playerNames.Any(name => name == label))
		{ return true; }
		var gameOver = label.GetComponentsInParent<GameoverUI>(true).FirstOrDefault();
		if (gameOver != null && gameOver.nameText == label) { return true; }
		var extra = label.GetComponentsInParent<ExtraUI>(true).FirstOrDefault();
		if (extra != null && extra.playerStatusParent != null && label.transform.IsChildOf(extra.playerStatusParent))
		{ return true; }
		return label.GetComponentsInParent<PlayerPing>(true).Length != 0 ||
			label.GetComponentsInParent<RespawnPrefab>(true).Length != 0;
	}

	/// <summary>
	/// Accepts a label only if at least one MonoBehaviour on it or its parents comes from the
	/// game's assembly (the one defining GameManager), and every other MonoBehaviour comes from
	/// TextMeshPro, Unity UI or this plugin. A label under another mod's component is rejected, and
	/// so is a label whose chain holds only this plugin's and Unity's components; the scan leaves
	/// both alone.
	/// </summary>
	private static bool CanTranslate(Component label)
	{
		if (IsUserText(label))
		{
			return false;
		}
		var gameUi = false;
		// Walks the label itself and every ancestor, including inactive ones.
		foreach (var component in label.GetComponentsInParent<MonoBehaviour>(true))
		{
			if (component == null)
			{
				continue;
			}
			var assembly = component.GetType().Assembly;
			// The label is itself a MonoBehaviour from TMP or Unity UI, so it passes this loop
			// without counting as game UI.
			if (assembly == typeof(GameManager).Assembly)
			{
				gameUi = true;
			}
			else if (assembly != typeof(TMP_Text).Assembly && assembly != typeof(Text).Assembly && assembly != typeof(Plugin).Assembly)
			{
				return false;
			}
		}
		return gameUi;
	}

	/// <summary>
	/// Ties a TMP label to a catalog key; from then on TranslateLabel writes T(key) whatever text
	/// the game sets. A new key resets the state's revision to -1, so the cache check in
	/// TranslateLabel cannot skip the rewrite. Null labels are ignored.
	/// </summary>
	internal static void BindLabel(TMP_Text? label, string key)
	{
		if (label == null) { return; }
		var state = TmpSources.GetOrCreateValue(label);
		if (state.Key != key)
		{
			state.Key = key;
			state.Revision = -1;
		}
		TranslateLabel(label);
	}

	/// <summary>
	/// Translates one TMP label in place. A bound key wins; otherwise LocalizedTextState translates
	/// from the current text with the given, previously stored or default translator. Either way
	/// the output, Revision and font are recorded, so an untouched label is skipped cheaply next
	/// time.
	/// </summary>
	internal static void TranslateLabel(TMP_Text? label, Func<string, string>? translator = null)
	{
		if (label is null)
		{
			return;
		}
		// Nothing has changed since this method last wrote: the language revision and font object
		// are the same, and the label still shows exactly the recorded output.
		if (TmpSources.TryGetValue(label, out var previous) &&
			previous.Revision == Revision &&
			previous.Output is not null &&
			ReferenceEquals(previous.Font, label.font) &&
			string.Equals(label.text, previous.Output, StringComparison.Ordinal))
		{
			return;
		}
		// Player text is never rewritten, even on a bound label: its state is dropped and only
		// font fallback is applied.
		if (IsUserText(label))
		{
			TmpSources.Remove(label);
			FontFallbackService.Apply(label);
			return;
		}
		var state = TmpSources.GetOrCreateValue(label);
		if (!string.IsNullOrEmpty(state.Key))
		{
			// Bound text passes through CharacterUiCatalog.Display before it is compared with the
			// label.
			var localized = CharacterUiCatalog.Display(T(state.Key));
			if (!label.richText)
			{
				// With rich text off, every <...> segment is removed so tags do not show
				// literally; "<b>Back</b>" becomes "Back".
				localized = Regex.Replace(localized, "<[^>]*>", "");
			}
			if (label.text != localized)
			{
				label.text = localized;
			}
			state.Output = label.text;
			state.Revision = Revision;
			FontFallbackService.Apply(label);
			state.Font = label.font;
			return;
		}
		if (translator is not null)
		{
			// A supplied translator is stored on the state, so later scans that call without one
			// keep using it for this label.
			state.Translator = translator;
		}
		// Without a stored translator, rich-text labels get TranslateValue, which keeps tags and
		// translates the text between them. Plain labels get TranslatePlainValue on the whole
		// string.
		var translated = state.Translate(label.text, state.Translator ?? (label.richText ? TranslateValue : TranslatePlainValue));
		// ShouldWrite comes from LocalizedTextState; the label is assigned only when it allows a
		// write and the text actually differs.
		if (state.ShouldWrite && translated != label.text)
		{
			label.text = translated;
		}
		state.Output = label.text;
		state.Revision = Revision;
		// Font fallback runs before the font is recorded, so a font swapped in by
		// FontFallbackService does not defeat the reference check on the next call.
		FontFallbackService.Apply(label);
		state.Font = label.font;
	}

	/// <summary>
	/// Returns the untranslated source behind a TMP label's current text, so callers can compare
	/// against the game's own English strings. An untracked label returns its current text, and a
	/// null label returns an empty string.
	/// </summary>
	internal static string SourceText(TMP_Text? label)
	{
		return label is not null && TmpSources.TryGetValue(label, out var state)
			? state.SourceFor(label.text)
			: label?.text ?? string.Empty;
	}

	/// <summary>
	/// Index of the first '=' that is not inside a &lt;...&gt; tag, or -1 if there is none. '&lt;'
	/// starts a tag and '&gt;' ends it, with no nesting. Example:
	/// "&lt;size=16&gt;Ready&lt;/size&gt;=value" skips the '=' at 5 and returns 21. A '&lt;' with
	/// no closing '&gt;' hides every later '='.
	/// </summary>
	internal static int DictionarySeparator(string line)
	{
		var inTag = false;
		for (var index = 0; index < line.Length; index++)
		{
			if (line[index] == '<') { inTag = true; continue; }
			if (line[index] == '>') { inTag = false; continue; }
			if (line[index] == '=' && !inTag) { return index; }
		}
		return -1;
	}

	/// <summary>
	/// Self-test of rich-text normalization, separator parsing and LocalizedTextState behavior. It
	/// returns one message per failed expectation and is empty when all pass. It uses fresh state
	/// objects and touches no live labels or catalog tables.
	/// </summary>
	internal static string[] ValidateRuntimeRegression()
	{
		var issues = new List<string>();
		void Expect(string name, string expected, string actual)
		{
			if (expected != actual)
			{
				issues.Add($"{name}: expected {expected}, got {actual}");
			}
		}
		Expect("colon tags", "<size=16><color=red>123 / 456</color></size>", NormalizeRichText("<size:16><color:red>123 / 456</color></size>"));
		Expect("TMP tags", "<size=75%><sprite=0><color=#FF0088>HP</color></size>", NormalizeRichText("<size=75%><sprite=0><color=#FF0088>HP</color></size>"));
		Expect("literal tags", "<noparse><size:16></noparse>", NormalizeRichText("<noparse><size:16></noparse>"));
		Expect("dictionary tags", "21", DictionarySeparator("<size=16>Ready</size>=value").ToString(CultureInfo.InvariantCulture));
		// These checks pin down LocalizedTextState. When its own output is given back, it restores
		// the source; new text becomes a new source; empty text clears; an empty translation keeps
		// the source; and text equal to the recorded Output is treated as its own.
		var state = new LocalizedTextState();
		Expect("translate", "준비", state.Translate("Ready", _ => "준비"));
		Expect("source restore", "Ready", state.Translate("준비", source => source));
		Expect("dynamic update", "100 / 200", state.Translate("100 / 200", source => source));
		Expect("intentional clear", "", state.Translate("", source => source));
		Expect("empty translation", "keep", state.Translate("keep", _ => ""));
		state.Output = "foreign setter";
		Expect("setter feedback", "keep", state.Translate(state.Output, source => source));
		// Tooltip checks: SourceFor maps translated text back to its source, keeps extra text
		// appended after it, and returns text it never produced unchanged.
		var tooltip = new LocalizedTextState();
		var translatedTooltip = tooltip.Translate("<b>Wood</b>", source => source.Replace("Wood", "목재"));
		Expect("tooltip source", "<b>Wood</b>", tooltip.SourceFor(translatedTooltip));
		translatedTooltip = tooltip.Translate(tooltip.SourceFor(translatedTooltip) + "\nDamage 10", source => source.Replace("Wood", "목재"));
		Expect("decorated tooltip restore", "<b>Wood</b>\nDamage 10", tooltip.Translate(translatedTooltip, source => source));
		Expect("foreign tooltip source", "<link=mod>custom</link>", tooltip.SourceFor("<link=mod>custom</link>"));
		return issues.ToArray();
	}

	/// <summary>
	/// Rewrites colon-style size and color tags into the '=' form TextMeshPro parses, so
	/// "&lt;size:16&gt;" becomes "&lt;size=16&gt;". Text inside &lt;noparse&gt;, up to its closing
	/// tag or the end of the string, is matched first and kept verbatim. Tag names keep their case,
	/// and null or empty input is returned as is.
	/// </summary>
	internal static string NormalizeRichText(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		return Regex.Replace(
			value,
			"<noparse>[\\s\\S]*?(?:</noparse>|$)|<(size|color):([^<>]+)>",
			match => match.Groups[1].Success
				? "<" + match.Groups[1].Value + "=" + match.Groups[2].Value + ">"
				: match.Value,
			RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Does work at most once every two unscaled seconds; other calls return at once. When it runs,
	/// it prunes destroyed font overlays and then rescans labels. Unscaled time keeps it going
	/// while timeScale is 0.
	/// </summary>
	internal static void Tick()
	{
		if (Time.unscaledTime < nextRefresh)
		{
			return;
		}
		nextRefresh = Time.unscaledTime + 2.0f;
		FontFallbackService.PruneDestroyedOverlays();
		ApplyToLoadedText();
	}

	/// <summary>
	/// Only forwards to FontFallbackService.Shutdown; the tables and caches in this class are not
	/// cleared.
	/// </summary>
	internal static void Shutdown()
	{
		FontFallbackService.Shutdown();
	}

	/// <summary>
	/// Applies the themed IMGUI font and, when FontFallbackService offers a GUI font, installs it
	/// on GUI.skin. It does nothing outside an IMGUI event, because Event.current is null there and
	/// GUI calls are only valid during OnGUI. The font is assigned only when it differs from the
	/// current one.
	/// </summary>
	internal static void ApplyGuiFont()
	{
		if (Event.current == null)
		{
			return;
		}
		ReforgedGuiTheme.ApplyFont();
		var font = FontFallbackService.GuiFont;
		if (font != null && GUI.skin != null && GUI.skin.font != font)
		{
			GUI.skin.font = font;
		}
	}

	/// <summary>
	/// Puts the fallback GUI font on each given style and skips null ones. Unlike the parameterless
	/// overload it does not need an active IMGUI event. With no fallback font, the styles are left
	/// untouched.
	/// </summary>
	internal static void ApplyGuiFont(params GUIStyle[] styles)
	{
		var font = FontFallbackService.GuiFont;
		if (font == null || styles == null)
		{
			return;
		}
		foreach (var style in styles)
		{
			if (style != null)
			{
				style.font = font;
			}
		}
	}

	/// <summary>
	/// Name for a language picker row: the native name if the current GUI font supports its
	/// characters, otherwise the code. The index is clamped first, so 99 shows Hindi's entry and -1
	/// shows English.
	/// </summary>
	internal static string LanguageDisplayName(int index)
	{
		index = Mathf.Clamp(index, 0, DisplayNames.Length - 1);
		var native = DisplayNames[index];
		return FontFallbackService.Supports(FontFallbackService.GuiFont, native) ? native : Codes[index];
	}

	/// <summary>
	/// Maps the UI culture to a catalog code. Korean, Japanese, Chinese and Portuguese are matched
	/// by prefix, and Traditional Chinese names (zh-Hant, zh-TW, zh-HK, zh-MO) go to zh-TW.
	/// Otherwise the part before the first '-' is tried, so "fr-CA" gives "fr". If that fails, as
	/// with an empty invariant culture name, Unity's Application.systemLanguage decides.
	/// </summary>
	private static string AutoCode()
	{
		var culture = CultureInfo.CurrentUICulture.Name;
		if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) { return "ko"; }
		if (culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) { return "ja"; }
		if (culture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
			culture.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
			culture.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) ||
			culture.Equals("zh-MO", StringComparison.OrdinalIgnoreCase)) { return "zh-TW"; }
		if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) { return "zh-CN"; }
		if (culture.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) { return "pt-BR"; }
		// When there is no dash, or the dash is at index 0, the whole name is kept.
		var shortCode = culture.IndexOf('-') is > 0 and var dash ? culture[..dash] : culture;
		if (Codes.Any(value => value.Equals(shortCode, StringComparison.OrdinalIgnoreCase)))
		{
			return shortCode;
		}
		return SystemLanguageCode(Application.systemLanguage);
	}

	/// <summary>
	/// Canonicalizes a user-supplied code. Blank, "auto" and "system" mean automatic, '_' becomes
	/// '-', "kr" and "jp" are accepted aliases, Chinese and Portuguese variants collapse as in
	/// AutoCode, and other codes drop their region. Unknown codes become English, not automatic.
	/// Examples: "ko_KR" gives "ko", "zh-SG" gives "zh-CN" and "xx" gives "en".
	/// </summary>
	private static string NormalizeCode(string? code)
	{
		if (string.IsNullOrWhiteSpace(code))
		{
			return "auto";
		}
		code = code.Trim().Replace('_', '-');
		if (code.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
			code.Equals("system", StringComparison.OrdinalIgnoreCase))
		{
			return "auto";
		}
		if (code.Equals("kr", StringComparison.OrdinalIgnoreCase) ||
			code.StartsWith("ko-", StringComparison.OrdinalIgnoreCase))
		{
			return "ko";
		}
		if (code.Equals("jp", StringComparison.OrdinalIgnoreCase) ||
			code.StartsWith("ja-", StringComparison.OrdinalIgnoreCase))
		{
			return "ja";
		}
		if (code.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
			code.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
			code.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) ||
			code.Equals("zh-MO", StringComparison.OrdinalIgnoreCase)) { return "zh-TW"; }
		if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) { return "zh-CN"; }
		if (code.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) { return "pt-BR"; }
		var dash = code.IndexOf('-');
		if (dash > 0)
		{
			code = code[..dash];
		}
		var index = Array.FindIndex(Codes, value => value.Equals(code, StringComparison.OrdinalIgnoreCase));
		// Returns the Codes entry itself, so the result always uses canonical casing.
		return index < 0 ? Codes[0] : Codes[index];
	}

	/// <summary>
	/// Fallback mapping from Unity's system language. Hindi has no case here, so a Hindi system
	/// reaches "hi" only through the culture name in AutoCode; every unlisted language gives
	/// English.
	/// </summary>
	private static string SystemLanguageCode(SystemLanguage language)
	{
		return language switch
		{
			SystemLanguage.Korean => "ko",
			SystemLanguage.Japanese => "ja",
			SystemLanguage.ChineseTraditional => "zh-TW",
			SystemLanguage.ChineseSimplified => "zh-CN",
			SystemLanguage.Spanish => "es",
			SystemLanguage.French => "fr",
			SystemLanguage.German => "de",
			SystemLanguage.Portuguese => "pt-BR",
			SystemLanguage.Russian => "ru",
			SystemLanguage.Polish => "pl",
			SystemLanguage.Turkish => "tr",
			SystemLanguage.Arabic => "ar",
			SystemLanguage.Italian => "it",
			SystemLanguage.Dutch => "nl",
			SystemLanguage.Ukrainian => "uk",
			SystemLanguage.Czech => "cs",
			SystemLanguage.Hungarian => "hu",
			SystemLanguage.Romanian => "ro",
			SystemLanguage.Indonesian => "id",
			SystemLanguage.Vietnamese => "vi",
			SystemLanguage.Thai => "th",
			_ => "en"
		};
	}

	/// <summary>
	/// Exact, case-insensitive lookup of a whole string in EnglishKeys. A null value is looked up
	/// as an empty string and finds nothing.
	/// </summary>
	private static bool TryGetKey(string value, out string key)
	{
		return EnglishKeys.TryGetValue(value ?? string.Empty, out key!);
	}

	/// <summary>
	/// Rich-text-aware translation. After tags are normalized, English returns at once. Otherwise
	/// the whole string is tried first, and that result wins if it differs or the text has no
	/// '&lt;'. Only then is the text split into noparse blocks, tags and the runs between them;
	/// each run is translated alone and tags are copied. Example under Korean: if the whole-string
	/// pass leaves "&lt;b&gt;Back&lt;/b&gt;" unchanged, it becomes "&lt;b&gt;" + T("back") +
	/// "&lt;/b&gt;".
	/// </summary>
	private static string TranslateValue(string? value)
	{
		value = NormalizeRichText(value!);
		if (CurrentCode == "en")
		{
			return value;
		}
		var plain = TranslatePlainValue(value);
		if (plain != value || string.IsNullOrEmpty(value) || value.IndexOf('<') < 0)
		{
			return plain;
		}
		// Noparse blocks and tags start with '<' and are copied as they are. A stray '<' with no
		// closing '>' matches nothing and stays in place.
		return Regex.Replace(value, "<noparse>[\\s\\S]*?(?:</noparse>|$)|<[^>]*>|[^<]+", match =>
			match.Value.StartsWith("<", StringComparison.Ordinal) ? match.Value : TranslatePlainValue(match.Value));
	}

	/// <summary>
	/// Translates a plain string. Surrounding whitespace is kept while the trimmed core is
	/// translated. Then the dictionary file, two special words, EnglishKeys and a set of prefix
	/// rules are tried in order. Unmatched text is returned unchanged, except under Korean, where
	/// KoreanContentLocalization gets it as a last step.
	/// </summary>
	private static string TranslatePlainValue(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		var trimmed = value.Trim();
		if (trimmed.Length == 0)
		{
			return value;
		}
		// Whitespace is split off and put back around the translated core, so "  Back" followed by
		// a newline becomes "  " + T("back") + the newline, and padding and line breaks survive.
		if (trimmed.Length != value.Length)
		{
			// IndexOf finds the first occurrence of the trimmed core, which starts right after the
			// leading whitespace.
			var start = value.IndexOf(trimmed, StringComparison.Ordinal);
			return value[..start] + TranslatePlainValue(trimmed) + value[(start + trimmed.Length)..];
		}
		if (TryExternal(CurrentCode, value, out var custom))
		{
			return NormalizeRichText(custom);
		}
		// "Close" reuses the close entry with its " [F6]" hint removed, giving "Fermer" under
		// French.
		if (value == "Close")
		{
			return T("close").Replace(" [F6]", string.Empty);
		}
		// Only Korean gets the plain word here; other languages fall through to EnglishKeys, which
		// maps "Save" to save_now.
		if (value == "Save" && CurrentCode == "ko")
		{
			return "저장";
		}
		if (TryGetKey(value, out var key))
		{
			return T(key);
		}
		var korean = CurrentCode == "ko";
		// Lobby ID labels with the ID on a following line swap only the label part and keep the
		// rest, starting at the newline. The English spelling and both Korean spellings are
		// recognized, so the label can be switched again after another language change.
		if (value.StartsWith("Lobby ID\n", StringComparison.OrdinalIgnoreCase)) { return T("lobby_id") + value["Lobby ID".Length..]; }
		if (value.StartsWith("로비 ID\n", StringComparison.Ordinal)) { return T("lobby_id") + value["로비 ID".Length..]; }
		if (value.StartsWith("로비 번호\n", StringComparison.Ordinal)) { return T("lobby_id") + value["로비 번호".Length..]; }
		// Version lines: under Korean the prefix becomes T("version_prefix"), so "Version 1.3"
		// shows "버전 1.3"; under other languages the English prefix is rebuilt.
		if (value.StartsWith("Version", StringComparison.OrdinalIgnoreCase)) { return (korean ? T("version_prefix") : "Version ") + value["Version".Length..].TrimStart(); }
		if (value.StartsWith("버전 ", StringComparison.Ordinal)) { return (korean ? T("version_prefix") : "Version") + value["버전 ".Length..]; }
		// Any text that starts with the kick message is replaced by the whole catalog sentence,
		// and whatever followed is dropped.
		if (value.StartsWith("You have been kicked from the server", StringComparison.OrdinalIgnoreCase)) { return T("kicked_from_server"); }
		// Credit lines switch both ways between English and Korean, so leaving Korean restores the
		// English prefixes; other languages keep the English wording.
		if (korean && value.StartsWith("Testers:", StringComparison.OrdinalIgnoreCase)) { return "테스터:" + value["Testers:".Length..]; }
		if (!korean && value.StartsWith("테스터:", StringComparison.Ordinal)) { return "Testers:" + value["테스터:".Length..]; }
		if (korean && value.StartsWith("Shaders & Textures:", StringComparison.OrdinalIgnoreCase))
		{
			return value.Replace("Shaders & Textures:", "셰이더 및 텍스처:")
				.Replace("Grass Shader", "잔디 셰이더").Replace("Water Shader", "물 셰이더")
				.Replace("Outline Shader", "외곽선 셰이더").Replace("Steam Manager", "Steam 관리자")
				.Replace("Holo Shader", "홀로그램 셰이더").Replace("Procedural Generation", "절차적 생성")
				.Replace("Contains assets from ambientCG.com, licensed under CC0 1.0 Universal.", "ambientCG.com의 CC0 1.0 Universal 라이선스 에셋을 포함합니다.");
		}
		if (!korean && value.StartsWith("셰이더 및 텍스처:", StringComparison.Ordinal))
		{
			return value.Replace("셰이더 및 텍스처:", "Shaders & Textures:")
				.Replace("잔디 셰이더", "Grass Shader").Replace("물 셰이더", "Water Shader")
				.Replace("외곽선 셰이더", "Outline Shader").Replace("Steam 관리자", "Steam Manager")
				.Replace("홀로그램 셰이더", "Holo Shader").Replace("절차적 생성", "Procedural Generation")
				.Replace("ambientCG.com의 CC0 1.0 Universal 라이선스 에셋을 포함합니다.", "Contains assets from ambientCG.com, licensed under CC0 1.0 Universal.");
		}
		// Under Korean, text that no rule matched goes to
		// KoreanContentLocalization.TranslateRuntime; every other language returns it as it came
		// in.
		return !korean ? value : KoreanContentLocalization.TranslateRuntime(value);
	}

	/// <summary>
	/// True when any character lies in the Unicode Arabic block, U+0600 to U+06FF; null and empty
	/// give false.
	/// </summary>
	internal static bool ContainsArabic(string? value)
	{
		return !string.IsNullOrEmpty(value) && value!.Any(character => character is >= '\u0600' and <= '\u06FF');
	}

	/// <summary>
	/// Returns the argument array itself, unpadded. Text keys built with A therefore hold as many
	/// entries as were written, 13 here, and rely on AdditionalText for later languages.
	/// </summary>
	private static string[] A(params string[] values)
	{
		return values;
	}

	/// <summary>
	/// Builds one entry per code: index i takes values[i] when present, otherwise values[0]. With
	/// 13 values, indexes 13 to 22 all repeat the English string.
	/// </summary>
	private static string[] AWithFallback(params string[] values)
	{
		return Codes.Select((_, index) => index < values.Length ? values[index] : values[0]).ToArray();
	}

	/// <summary>
	/// Builds a case-insensitive dictionary from alternating key and value arguments. A null or
	/// odd-length list throws ArgumentException; every caller is a static field initializer, so
	/// that surfaces as a TypeInitializationException the first time the class is used. A repeated
	/// key keeps the later value.
	/// </summary>
	private static Dictionary<string, string> L(params string[] pairs)
	{
		if (pairs is null || pairs.Length % 2 != 0)
		{
			throw new ArgumentException("Localized key/value pairs must be complete.", nameof(pairs));
		}
		var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		for (var index = 0; index + 1 < pairs.Length; index += 2)
		{
			result[pairs[index]] = pairs[index + 1];
		}
		return result;
	}
}
