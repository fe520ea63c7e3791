/*
 * Holds two fixed lookup tables, one for cvar names and one for video-file keys. The static
 * constructor fills both once from the grouped Add methods, and keys match case-insensitively. A
 * lookup that finds nothing does not fail; it builds a generic entry whose title is the key
 * itself. DescribeBinding separately turns a bind command into a short label by mapping the first
 * word of each ';'-separated part through a fixed table. All description text, including any
 * values quoted in it, is literal and is not read from any config file.
 */
using System;
using System.Collections.Generic;

namespace Cfg730.Core.Config
{
    /// <summary>
    /// 把 cfg 里的数值翻译成“参数名 + 中文释义”。字典只收录游戏里真实出现的常见项，
    /// 未收录的一律兜底为按键码/原始名，绝不编造说明。
    /// </summary>
    public static class ParamCatalog
    {
        /// <summary>
        /// Keyed by cvar name and read only by ForConvar.
        /// </summary>
        private static readonly Dictionary<string, ParamInfo> Convars;
        /// <summary>
        /// Keyed by video-file key and read only by ForVideo. Most keys carry the "setting."
        /// prefix, but a few such as Version, VendorID, DeviceID and Autoconfig do not.
        /// </summary>
        private static readonly Dictionary<string, ParamInfo> Videos;

        static ParamCatalog()
        {
            // OrdinalIgnoreCase lets "Sensitivity" find the "sensitivity" entry.
            Convars = new Dictionary<string, ParamInfo>(StringComparer.OrdinalIgnoreCase);
            Videos = new Dictionary<string, ParamInfo>(StringComparer.OrdinalIgnoreCase);

            // The call order matters only if two groups register the same key. Registration
            // assigns through the indexer, so a later group would silently replace the earlier
            // entry instead of throwing.
            AddBuy();
            AddCrosshair();
            AddGrenade();
            AddAimInput();
            AddHud();
            AddMouse();
            AddViewmodel();
            AddJoystick();

            // The parameterless AddVideo overload fills the video table; the four-argument
            // overload adds a single entry.
            AddVideo();
        }

        /// <summary>取一个 cvar 的释义；未收录时仍返回名字本身而不是猜测。</summary>
        public static ParamInfo ForConvar(string key)
        {
            ParamInfo info;
            // Null or blank keys skip the lookup and go straight to the fallback.
            if (!string.IsNullOrWhiteSpace(key) && Convars.TryGetValue(key, out info)) return info;
            // The fallback is a new object on every call, with Key and Title both set to the raw
            // key and category "其他". A caller can display any cvar without a null check; a null
            // key yields null Key and Title.
            return new ParamInfo { Key = key, Title = key, Category = "其他", Description = "未收录中文释义的 cvar；原始值仍可查看，先按名称使用。" };
        }

        public static ParamInfo ForVideo(string key)
        {
            ParamInfo info;
            // This is the same fallback rule as ForConvar, but with category "画面/其他" and its own
            // description text.
            if (!string.IsNullOrWhiteSpace(key) && Videos.TryGetValue(key, out info)) return info;
            return new ParamInfo { Key = key, Title = key, Category = "画面/其他", Description = "未收录中文释义的视频项；原始值仍可查看。" };
        }

        /// <summary>把一条 bind 命令解析成“这个键位是干什么的”的一句人话。</summary>
        public static BindingInfo DescribeBinding(string command)
        {
            // Labels are collected in the order the parts appear in the command.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(command))
            {
                // Example: "slot3; +jump" splits into "slot3" and " +jump". Trimming and mapping
                // gives "武器槽 3" and "跳跃", which join to the title "武器槽 3 + 跳跃".
                foreach (var raw in command.Split(';'))
                {
                    var segment = raw.Trim();
                    // Empty parts, such as those after a trailing ';' or ";;", are skipped.
                    if (segment.Length == 0) continue;
                    // Only the first space-separated word decides the label, lowercased so the
                    // table matches any casing. Arguments, such as the text after "say", are
                    // ignored.
                    var token = segment.Split(' ')[0].ToLowerInvariant();
                    var label = BindingLabel(token);
                    // Unknown commands add nothing. If no part is known, the title falls back to
                    // "自定义控制台命令".
                    if (!string.IsNullOrWhiteSpace(label)) parts.Add(label);
                }
            }

            return new BindingInfo
            {
                Title = parts.Count == 0 ? "自定义控制台命令" : string.Join(" + ", parts),
                Description = command
            };
        }

        /// <summary>
        /// The token must already be lowercase; anything not mapped returns null.
        /// </summary>
        private static string BindingLabel(string token)
        {
            int slot;
            // "slot" followed by text that parses as an int becomes a slot label, so "slot10"
            // gives "武器槽 10". A bare "slot" leaves an empty remainder that fails to parse and
            // drops into the switch, which has no case for it, so it returns null.
            if (token.StartsWith("slot", StringComparison.Ordinal) && int.TryParse(token.Substring(4), out slot))
                return "武器槽 " + slot;

            // Matches are exact. Press forms with "+" are listed, so release forms such as
            // "-attack" reach default and get no label.
            switch (token)
            {
                case "+left": return "左移";
                case "+right": return "右移";
                case "+forward": return "前进";
                case "+back": return "后退";
                case "+jump": return "跳跃";
                case "+duck": return "下蹲";
                case "+sprint": return "冲刺";
                case "+use": return "使用/交互";
                case "+reload": return "换弹";
                case "+attack": return "开火";
                case "+attack2": return "右键/瞄准";
                case "+lookatweapon": return "检视武器";
                case "+voicerecord": return "语音";
                case "+spray_menu": return "喷漆菜单";
                case "+showscores": return "计分板";
                case "+radialradio2": return "径向无线电";
                case "buymenu": return "购买菜单";
                case "lastinv": return "上一把武器";
                case "drop": return "丢弃武器";
                case "switchhands": return "换手";
                case "show_loadout_toggle": return "装备栏开关";
                case "teammenu": return "队伍菜单";
                case "radio": return "无线电";
                case "toggleconsole": return "控制台";
                case "buyammo1": return "购买主武器弹药";
                case "buyammo2": return "购买手枪弹药";
                case "cancelselect": return "取消选择";
                case "mute": return "静音";
                case "pause": return "暂停";
                case "noclip": return "穿墙（练习）";
                case "bot_place": return "放置机器人";
                case "save": return "快速存档";
                case "load": return "快速读档";
                case "quit": return "退出提示";
                case "player_ping": return "标记";
                case "messagemode": return "全体聊天";
                case "messagemode2": return "团队聊天";
                case "say": return "文字聊天";
                case "say_team": return "团队文字";
                case "toggle": return "切换雷达缩放";
                case "cl_righthand": return "切换左右手";
                case "cl_crosshairsize": return "临时改准星长度";
                case "r_cleardecals": return "清除血迹/弹孔";
                default: return null;
            }
        }

        /// <summary>
        /// Indexer assignment means registering a key again replaces the earlier entry.
        /// </summary>
        private static void AddConvar(string key, string category, string title, string description)
        {
            Convars[key] = new ParamInfo { Key = key, Category = category, Title = title, Description = description };
        }

        /// <summary>
        /// Same replace-on-repeat rule as AddConvar, applied to the video table.
        /// </summary>
        private static void AddVideo(string key, string category, string title, string description)
        {
            Videos[key] = new ParamInfo { Key = key, Category = category, Title = title, Description = description };
        }

        private static void AddBuy()
        {
            // The category argument becomes ParamInfo.Category, so all six buy-menu entries share
            // the label "购买菜单".
            AddConvar("cl_buymenu_ct_nextround_high", "购买菜单", "CT 下回合高金额档", "CT 侧购买菜单记住的高金额，当前 5000；只影响购买菜单的快捷金额。");
            AddConvar("cl_buymenu_ct_nextround_low", "购买菜单", "CT 下回合低金额档", "CT 侧购买菜单记住的低金额，当前 1400。");
            AddConvar("cl_buymenu_t_nextround_high", "购买菜单", "T 下回合高金额档", "T 侧购买菜单记住的高金额，当前 5000。");
            AddConvar("cl_buymenu_t_nextround_low", "购买菜单", "T 下回合低金额档", "T 侧购买菜单记住的低金额，当前 1400。");
            AddConvar("cl_buywheel_donate_key", "购买菜单", "购买轮盘捐赠键", "购买轮盘里的捐赠快捷键绑定；0 表示未绑定。");
            AddConvar("cl_buywheel_nonumberpurchasing", "购买菜单", "购买轮盘不显示数字购买", "开启后购买轮盘不显示数字按键提示，减少视觉干扰。");
        }

        private static void AddCrosshair()
        {
            // Old and new spellings of one setting, such as cl_crosshairsize and
            // cl_crosshair_length, are separate keys with separate entries; looking up one never
            // returns the other.
            AddConvar("cl_crosshairstyle", "准星", "准星样式", "准星外观模式；4 是经典静态，当前值 4。");
            AddConvar("cl_crosshair_drawoutline", "准星", "准星描边", "给准星加黑色描边；0 关，1 开。");
            AddConvar("cl_crosshair_length", "准星", "准星线长（新名）", "四条准星线的长度，当前 5；新版本优先看这个。");
            AddConvar("cl_crosshairsize", "准星", "准星线长（旧名）", "旧配置里的同义参数，当前 0.999999；和 cl_crosshair_length 容易冲突，排错时以游戏实际显示为准。");
            AddConvar("cl_crosshair_thickness", "准星", "准星线粗（新名）", "准星线宽，当前 1；新版本优先看这个。");
            AddConvar("cl_crosshairthickness", "准星", "准星线粗（旧名）", "旧配置里的同义参数，当前 0.1；和 cl_crosshair_thickness 同时出现时不要只看这一项。");
            AddConvar("cl_crosshair_gap", "准星", "准星间隙", "四条线离中心点的距离，当前 2；越大中间越空。");
            AddConvar("cl_crosshairdot", "准星", "中心点", "准星中心是否画实心点，当前关。");
            AddConvar("cl_crosshair_t", "准星", "T 形准星", "去掉上方那条线，形成 T 形，当前关。");
            AddConvar("cl_crosshairalpha", "准星", "准星透明度（旧名）", "旧版整体透明参数，当前 200；新版更常用 cl_crosshaircolor_a。");
            AddConvar("cl_crosshaircolor_a", "准星", "自定义颜色 Alpha", "自定义准星颜色的透明度，当前 255，基本不透明。");
            AddConvar("cl_crosshaircolor_r", "准星", "自定义颜色 R", "准星红色通道，当前 209；只有 cl_crosshaircolor=5 时才按 RGB 自定义。");
            AddConvar("cl_crosshaircolor_g", "准星", "自定义颜色 G", "准星绿色通道，当前 255。");
            AddConvar("cl_crosshaircolor_b", "准星", "自定义颜色 B", "准星蓝色通道，当前 0。");
            AddConvar("cl_crosshaircolor", "准星", "颜色模式", "0 红、1 绿、2 黄、3 蓝、4 青、5 自定义 RGB；当前 5。");
            AddConvar("cl_crosshairoutline_a", "准星", "描边颜色 Alpha", "描边颜色透明度，当前 255。");
            AddConvar("cl_crosshairoutline_r", "准星", "描边颜色 R", "描边颜色红色通道，当前 0。");
            AddConvar("cl_crosshairoutline_g", "准星", "描边颜色 G", "描边颜色绿色通道，当前 0。");
            AddConvar("cl_crosshairoutline_b", "准星", "描边颜色 B", "描边颜色蓝色通道，当前 0。");
            AddConvar("cl_crosshair_recoil", "准星", "准星跟随后坐力", "开火时准星是否按后坐力扩散，当前关。");
            AddConvar("cl_crosshair_screen_height", "准星", "准星设计基准高度", "准星参数按这个屏幕高度设计，当前 960；换分辨率时用于保持视觉比例。");
            AddConvar("cl_crosshair_sniper_width", "准星", "狙击镜准星线宽", "开镜后狙击镜内准星线宽，当前 0。");
            // The dynamic-crosshair entries use their own category "准星动态", so they group apart
            // from the static crosshair entries above.
            AddConvar("cl_crosshair_dynamic_maxdist_splitratio", "准星动态", "动态准星分裂比例", "动态准星在最大距离处的分裂比例，当前 0.3；只影响动态样式。");
            AddConvar("cl_crosshair_dynamic_splitalpha_innermod", "准星动态", "动态准星内段透明度", "动态准星内段的透明度修正，当前 1。");
            AddConvar("cl_crosshair_dynamic_splitalpha_outermod", "准星动态", "动态准星外段透明度", "动态准星外段的透明度修正，当前 0.5。");
            AddConvar("cl_crosshair_dynamic_splitdist", "准星动态", "动态准星分裂距离", "动态准星开始分裂的距离，当前 4。");
            AddConvar("cl_crosshair_dynamic_spread_limit", "准星动态", "动态准星扩散上限", "动态准星最大扩散限制，当前 227。");
        }

        private static void AddGrenade()
        {
            // Each of the five grenade kinds gets a show-crosshair entry and a delay entry; with
            // the keep-user-crosshair entry that makes eleven.
            AddConvar("cl_grenadecrosshair_decoy", "投掷物准星", "诱饵弹投掷准星", "拿诱饵弹时是否显示专用投掷准星，当前开。");
            AddConvar("cl_grenadecrosshair_explosive", "投掷物准星", "高爆手雷投掷准星", "拿高爆手雷时显示专用准星，当前开。");
            AddConvar("cl_grenadecrosshair_fire", "投掷物准星", "燃烧弹投掷准星", "拿燃烧弹/燃烧瓶时显示专用准星，当前开。");
            AddConvar("cl_grenadecrosshair_flash", "投掷物准星", "闪光弹投掷准星", "拿闪光弹时显示专用准星，当前开。");
            AddConvar("cl_grenadecrosshair_keepusercrosshair", "投掷物准星", "保留用户准星", "投掷物准星显示时是否保留原准星，当前开。");
            AddConvar("cl_grenadecrosshair_smoke", "投掷物准星", "烟雾弹投掷准星", "拿烟雾弹时显示专用准星，当前开。");
            AddConvar("cl_grenadecrosshairdelay_decoy", "投掷物准星", "诱饵弹准星延迟", "切到诱饵弹后延迟几秒显示投掷准星，当前 2 秒。");
            AddConvar("cl_grenadecrosshairdelay_explosive", "投掷物准星", "高爆手雷准星延迟", "切到高爆手雷后的显示延迟，当前 2 秒。");
            AddConvar("cl_grenadecrosshairdelay_fire", "投掷物准星", "燃烧弹准星延迟", "切到燃烧弹后的显示延迟，当前 2 秒。");
            AddConvar("cl_grenadecrosshairdelay_flash", "投掷物准星", "闪光弹准星延迟", "切到闪光弹后的显示延迟，当前 2 秒。");
            AddConvar("cl_grenadecrosshairdelay_smoke", "投掷物准星", "烟雾弹准星延迟", "切到烟雾弹后的显示延迟，当前 2 秒。");
        }

        private static void AddAimInput()
        {
            // Ten entries share the category "瞄准/输入".
            AddConvar("cl_debounce_zoom", "瞄准/输入", "开镜防抖", "开镜瞬间短暂忽略鼠标输入，避免误触，当前开。");
            AddConvar("cl_ironsight_dot_scale", "瞄准/输入", "机瞄点大小", "机瞄状态下中心点的大小倍率，当前 1。");
            AddConvar("cl_ironsight_usecrosshaircolor", "瞄准/输入", "机瞄使用准星颜色", "机瞄点是否继承准星颜色，当前关。");
            AddConvar("cl_prefer_lefthanded", "瞄准/输入", "偏好左手持枪", "模型/视角的左右手偏好，当前关；实际切手还受 cl_righthand 影响。");
            AddConvar("cl_silencer_mode", "瞄准/输入", "消音器模式", "消音器安装/切换模式，当前 0。");
            AddConvar("cl_sniper_auto_rezoom", "瞄准/输入", "狙击自动重开镜", "狙击枪开火后是否自动重新开镜，当前开。");
            AddConvar("cl_use_opens_buy_menu", "瞄准/输入", "使用键打开购买菜单", "按使用键时是否顺带打开购买菜单，当前开。");
            AddConvar("cl_weapon_stealth_reload_toggle", "瞄准/输入", "静默换弹切换", "静默换弹的切换行为，当前关。");
            AddConvar("cl_inventory_radial_immediate_select", "瞄准/输入", "库存轮盘立即选择", "轮盘指向即选中，当前开。");
            AddConvar("cl_inventory_radial_tap_to_cycle", "瞄准/输入", "库存轮盘点击循环", "点击轮盘循环切换，当前开。");
        }

        private static void AddHud()
        {
            // This group puts keys of different kinds, such as name, skill and the scan-code input
            // setting, under the single category "HUD/界面".
            AddConvar("cl_showloadout", "HUD/界面", "显示装备栏", "HUD 是否显示当前装备栏，当前开。");
            AddConvar("closecaption", "HUD/界面", "字幕", "是否显示字幕，当前关。");
            AddConvar("con_enable", "HUD/界面", "控制台", "是否启用控制台，当前开。");
            AddConvar("crosshair", "HUD/界面", "准星总开关", "是否显示准星，当前开；关掉后所有准星参数都不显示。");
            AddConvar("hud_showtargetid", "HUD/界面", "显示目标 ID", "准星指向队友/敌人时显示名字或编号，当前开。");
            AddConvar("input_button_code_is_scan_code_scd", "HUD/界面", "输入使用扫描码", "按键码按扫描码处理，影响不同键盘布局下的键位识别，当前开。");
            AddConvar("name", "HUD/界面", "玩家名", "当前账号在 730 里保存的显示名，当前“示例玩家”。");
            AddConvar("option_duck_method", "HUD/界面", "下蹲方式", "下蹲是按住还是切换，当前 false（按住）。");
            AddConvar("option_speed_method", "HUD/界面", "行走方式", "慢走/加速的操作方式，当前 false。");
            AddConvar("player_nevershow_communityservermessage", "HUD/界面", "社区服消息", "是否不再显示社区服务器消息，当前 1。");
            AddConvar("player_teamplayedlast", "HUD/界面", "上次队伍", "上次加入的队伍编号，当前 3。");
            AddConvar("skill", "HUD/界面", "游戏难度/技能等级", "本地游戏技能等级，当前 1。");
            AddConvar("voice_vox", "HUD/界面", "语音模式", "语音聊天模式，当前 0（关闭）。");
        }

        private static void AddMouse()
        {
            // Five entries under "鼠标/灵敏度"; the m_yaw text is the only one here that does not quote
            // a current value.
            AddConvar("sensitivity", "鼠标/灵敏度", "鼠标灵敏度", "基础鼠标灵敏度，当前 1；最终手感还要结合 DPI、m_yaw 和开镜倍率。");
            AddConvar("sensitivity_y_scale", "鼠标/灵敏度", "垂直灵敏度比例", "纵向灵敏度相对横向的比例，当前 1（不单独改 Y 轴）。");
            AddConvar("m_yaw", "鼠标/灵敏度", "水平转向系数", "鼠标横向移动换算成视角的系数，CS2 默认约 0.022；改它会把水平手感整体拉快/拉慢。");
            AddConvar("m_pitch", "鼠标/灵敏度", "垂直转向系数", "鼠标纵向移动换算成视角的系数，当前 0.022；通常不要和 m_yaw 乱配。");
            AddConvar("zoom_sensitivity_ratio", "鼠标/灵敏度", "开镜灵敏度倍率", "开镜后的灵敏度倍率，当前 1；狙击手常单独调这个。");
        }

        private static void AddViewmodel()
        {
            // Four viewmodel entries share the category "持枪视角".
            AddConvar("viewmodel_fov", "持枪视角", "持枪视角 FOV", "第一人称手臂/武器的视野，当前 68；越大武器越“远”。");
            AddConvar("viewmodel_offset_x", "持枪视角", "持枪横向偏移", "武器在屏幕上的左右位置，当前 2.5。");
            AddConvar("viewmodel_offset_y", "持枪视角", "持枪纵向偏移", "武器在屏幕上的上下位置，当前 0。");
            AddConvar("viewmodel_offset_z", "持枪视角", "持枪前后偏移", "武器离镜头的远近，当前 -1.5。");
        }

        private static void AddJoystick()
        {
            // Two keys are registered per axis, built by concatenation: axis "x" yields
            // "joy_axisx_deadzone" and "joy_axisx_relative". Six axes give twelve entries before
            // the fixed ones below.
            foreach (var axis in new[] { "r", "u", "v", "x", "y", "z" })
            {
                // ToUpperInvariant changes only the title, for example "摇杆 X 轴死区"; the key keeps
                // the lowercase letter, which is enough because lookups ignore case.
                AddConvar("joy_axis" + axis + "_deadzone", "摇杆/手柄", "摇杆 " + axis.ToUpperInvariant() + " 轴死区", "该轴的摇杆死区，当前 0.15；手柄玩家才受影响。");
                AddConvar("joy_axis" + axis + "_relative", "摇杆/手柄", "摇杆 " + axis.ToUpperInvariant() + " 轴相对模式", "该轴使用相对输入还是绝对输入，当前关。");
            }
            AddConvar("joy_circle_correct_mode", "摇杆/手柄", "摇杆圆形修正", "摇杆输入是否做圆形修正，当前 1。");
            AddConvar("joy_circle_correct_mode_vehicle", "摇杆/手柄", "载具摇杆圆形修正", "载具场景的摇杆圆形修正，当前 2。");
            AddConvar("joy_forward_sensitivity", "摇杆/手柄", "摇杆前进灵敏度", "手柄前进轴的灵敏度，当前 1。");
            AddConvar("joy_movement_stick", "摇杆/手柄", "摇杆移动摇杆", "是否用摇杆控制移动，当前关。");
            AddConvar("joy_pitch_sensitivity", "摇杆/手柄", "摇杆俯仰灵敏度（新名）", "手柄纵向视角灵敏度，当前 3。");
            AddConvar("joy_pitchsensitivity", "摇杆/手柄", "摇杆俯仰灵敏度（旧名）", "旧版纵向灵敏度，当前 1；和新名同时出现时以游戏实际为准。");
            AddConvar("joy_response_look", "摇杆/手柄", "摇杆视角响应曲线", "手柄视角响应曲线编号，当前 0。");
            AddConvar("joy_response_move", "摇杆/手柄", "摇杆移动响应曲线", "手柄移动响应曲线编号，当前 9。");
            AddConvar("joy_side_sensitivity", "摇杆/手柄", "摇杆侧向灵敏度", "手柄侧向移动灵敏度，当前 1。");
            AddConvar("joy_yaw_sensitivity", "摇杆/手柄", "摇杆偏航灵敏度（新名）", "手柄横向视角灵敏度，当前 3。");
            AddConvar("joy_yawsensitivity", "摇杆/手柄", "摇杆偏航灵敏度（旧名）", "旧版横向灵敏度，当前 -1；和新名同时出现时以游戏实际为准。");
        }

        private static void AddVideo()
        {
            // Video keys are matched as whole strings. A key registered with "setting." must be
            // looked up with that prefix, so "defaultres" alone would get the fallback.
            AddVideo("Version", "画面/机器标识", "视频配置版本", "cs2_video.txt 的格式版本，当前 17；不是画质设置。");
            AddVideo("VendorID", "画面/机器标识", "显卡厂商 ID", "当前 4318（NVIDIA）；覆盖时保留目标机的值，避免把源机显卡标识带过去。");
            AddVideo("DeviceID", "画面/机器标识", "显卡设备 ID", "当前 11524；覆盖时同样保留目标机的值。");
            AddVideo("setting.knowndevice", "画面/机器标识", "已知设备标记", "Steam/游戏对当前显卡的识别标记，当前 0；覆盖时不改。");
            AddVideo("setting.cpu_level", "画面/性能", "CPU 性能档", "游戏自动配置使用的 CPU 等级，当前 3。");
            AddVideo("setting.gpu_mem_level", "画面/性能", "显存性能档", "按显存划分的性能档，当前 3。");
            AddVideo("setting.gpu_level", "画面/性能", "GPU 性能档", "按显卡性能划分的档位，当前 3。");
            AddVideo("setting.defaultres", "画面/分辨率", "分辨率宽", "默认画面宽度，当前 1280。");
            AddVideo("setting.defaultresheight", "画面/分辨率", "分辨率高", "默认画面高度，当前 960。");
            AddVideo("setting.refreshrate_numerator", "画面/分辨率", "刷新率分子", "刷新率分数分子，当前 360。");
            AddVideo("setting.refreshrate_denominator", "画面/分辨率", "刷新率分母", "刷新率分数分母，当前 1。");
            AddVideo("setting.fullscreen", "画面/显示", "全屏", "1 全屏，0 窗口；当前 1。");
            AddVideo("setting.coop_fullscreen", "画面/显示", "合作模式全屏", "合作/其他模式的全屏标记，当前 0。");
            AddVideo("setting.nowindowborder", "画面/显示", "无窗口边框", "窗口模式下是否去掉边框，当前 1。");
            AddVideo("setting.mat_vsync", "画面/显示", "垂直同步", "垂直同步开关，当前 0（关）；竞技通常关闭。");
            AddVideo("setting.fullscreen_min_on_focus_loss", "画面/显示", "失焦最小化", "全屏失去焦点时是否最小化，当前 1。");
            AddVideo("setting.high_dpi", "画面/显示", "高 DPI", "高 DPI 缩放标记，当前 0。");
            AddVideo("Autoconfig", "画面/性能", "自动配置", "游戏自动画质配置的标记，当前 2。");
            AddVideo("setting.shaderquality", "画面/画质", "着色器质量", "着色器质量档，当前 0（低）。");
            AddVideo("setting.r_texturefilteringquality", "画面/画质", "纹理过滤质量", "纹理过滤档，当前 0。");
            AddVideo("setting.msaa_samples", "画面/画质", "MSAA 采样", "多重采样抗锯齿采样数，当前 4。");
            AddVideo("setting.r_csgo_cmaa_enable", "画面/画质", "CMAA 抗锯齿", "CMAA 开关，当前 0。");
            AddVideo("setting.videocfg_shadow_quality", "画面/画质", "阴影质量", "阴影质量档，当前 0。");
            AddVideo("setting.videocfg_dynamic_shadows", "画面/画质", "动态阴影", "动态阴影开关，当前 1。");
            AddVideo("setting.videocfg_texture_detail", "画面/画质", "纹理细节", "纹理细节档，当前 0。");
            AddVideo("setting.videocfg_particle_detail", "画面/画质", "粒子细节", "粒子效果细节档，当前 0。");
            AddVideo("setting.videocfg_ao_detail", "画面/画质", "环境光遮蔽", "AO 质量档，当前 2。");
            AddVideo("setting.videocfg_parallax_detail", "画面/画质", "视差细节", "视差贴图细节档，当前 0。");
            AddVideo("setting.videocfg_hdr_detail", "画面/画质", "HDR 细节", "HDR 档位，当前 -1（未启用/自动）。");
            AddVideo("setting.videocfg_fsr_detail", "画面/画质", "FSR 细节", "FSR 超分辨率档，当前 0。");
            AddVideo("setting.monitor_index", "画面/显示", "显示器索引", "使用第几台显示器，当前 0（第一台）。");
            AddVideo("setting.r_low_latency", "画面/性能", "低延迟模式", "低延迟/Reflex 开关，当前 0。");
            // The aspect-ratio entry is the last registration; the video table is complete once
            // this method returns.
            AddVideo("setting.aspectratiomode", "画面/显示", "宽高比模式", "0=4:3，1=16:9，2=16:10；当前 0（4:3）。");
        }
    }
}
