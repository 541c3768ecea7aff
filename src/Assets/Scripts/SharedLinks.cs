/*
 * Project asset that holds inspector-assigned references: a default path string, a word string,
 * tutorial video clips grouped by setup flow, and logo and picture sprites. Every field is private
 * and serialized, so values come only from the asset in the editor, and other code reads them
 * through getter-only properties. Regions and headers only organize the Inspector. They do not
 * change behavior.
 */
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Adds a creation entry under ScriptableObjects in the editor's Create menu. order sets its
/// position among sibling entries.
/// </summary>
[CreateAssetMenu(fileName = "SharedLinks", menuName = "ScriptableObjects/CreateSharedLinks", order = 1)]
public class SharedLinks : ScriptableObject
{

    /// <summary>
    /// Serialized by field name. Renaming a field without FormerlySerializedAs drops the value
    /// already stored in existing assets.
    /// </summary>
    [SerializeField] private string defaultPath;

    /// <summary>
    /// Exposed as Telvomex_word. Nothing here checks that it has been filled in.
    /// </summary>
    [SerializeField] private string telvomex_word;

    #region Video

    #region Init

    /// <summary>
    /// Header only adds an Inspector caption above the next field.
    /// </summary>
    [Header("Tutorials Init")]
    [SerializeField] private VideoClip t_unpacking_video;

    #endregion

    #region Common

    [Header("Tutorials Common")]
    [SerializeField] private VideoClip t_remove_foil_video;
    [SerializeField] private VideoClip t_insert_cartridge_video;
    /// <summary>
    /// Each "_water" clip pairs with the plain clip above it, so assign both when adding a variant.
    /// </summary>
    [SerializeField] private VideoClip t_insert_cartridge_video_water;
    [SerializeField] private VideoClip t_remove_cap_from_cartridge_video;
    [SerializeField] private VideoClip t_remove_cap_from_cartridge_video_water;
    [SerializeField] private VideoClip t_unpack_swab_video;

    #endregion Common


    #region ZAborType

    [Header("Tutorials Zabor type")]
    [SerializeField] private VideoClip t_screen_mobile_nasal_video;

    #endregion ZAborType

    #region Other

    [Header("Tutorials Other")]

    [SerializeField] private VideoClip t_direct_swab_in_cartridge_in_device_video;

    [SerializeField] private VideoClip t_close_cartridge_in_device_video;

    /// <summary>
    /// Space only inserts a visual gap in the Inspector before the next field.
    /// </summary>
    [Space]


    [SerializeField] private VideoClip t_mobile_indirect1_swab_in_probirka_video;
    [SerializeField] private VideoClip t_mobile_indirect2_probirka_into_cartridge_video;

    #endregion

    #region DesktopStuff

    [Header("Tutorials Desktop stuff")]

    [SerializeField] private VideoClip t_remove_cap_from_cartridge_desk_video;
    /// <summary>
    /// Desktop counterpart of the cap-removal pair, again with a "_water" variant.
    /// </summary>
    [SerializeField] private VideoClip t_remove_cap_from_cartridge_desk_video_water;

    [SerializeField] private VideoClip t_close_cap_from_cartridge_desk_video;

    /// <summary>
    /// Sits beside the direct-swab clip in the Other group. Both are exposed separately, so callers
    /// choose which one to use.
    /// </summary>
    [SerializeField] private VideoClip t_direct_swab_cartridge_video;
    [SerializeField] private VideoClip t_indirect_insert_desktop_video;

    #endregion DesktopStuff

    #region utm vtm
    /// <summary>
    /// Single clip in this group, exposed as T_desktop_swab_new_video.
    /// </summary>
    [Header("Tutorials utm vtm")]
    [SerializeField] private VideoClip t_desktop_swab_new_video;
    #endregion utm vtm

    #endregion

    #region Logos
    /// <summary>
    /// Unassigned sprite slots read back as null through their properties, so callers must cope
    /// with that.
    /// </summary>
    [Header("Logos")]

    [SerializeField] private Sprite logo_telvomex_left;
    [SerializeField] private Sprite logo_intro;
    [SerializeField] private Sprite logo_cropped;
    [SerializeField] private Sprite device_icon_bottom;
    #endregion

    #region Mobile stuff

    /// <summary>
    /// Mobile-specific sprites, kept apart from the shared logos above.
    /// </summary>
    [Header("Mobile stuff")]
    [SerializeField] private Sprite intro_logo_mobile;
    [SerializeField] private Sprite pic_device_turn_on;
    [SerializeField] private Sprite pic_device_ready;
    [SerializeField] private Sprite options_logo_mobile;
    #endregion

    #region Properties
    /// <summary>
    /// Getter-only properties let callers read the assigned assets without being able to replace
    /// them at runtime.
    /// </summary>
    public string DefaultPath { get => defaultPath; }
    public string Telvomex_word { get => telvomex_word; }
    public VideoClip T_unpacking_video { get => t_unpacking_video;}
    public VideoClip T_remove_foil_video { get => t_remove_foil_video;}
    public VideoClip T_insert_cartridge_video { get => t_insert_cartridge_video;}
    public VideoClip T_insert_cartridge_video_water { get => t_insert_cartridge_video_water;}
    public VideoClip T_remove_cap_from_cartridge_video { get => t_remove_cap_from_cartridge_video;}
    public VideoClip T_remove_cap_from_cartridge_video_water { get => t_remove_cap_from_cartridge_video_water;}
    public VideoClip T_unpack_swab_video { get => t_unpack_swab_video;}
    public VideoClip T_screen_mobile_nasal_video { get => t_screen_mobile_nasal_video;}
    public VideoClip T_direct_swab_in_cartridge_in_device_video { get => t_direct_swab_in_cartridge_in_device_video;}
    public VideoClip T_close_cartridge_in_device_video { get => t_close_cartridge_in_device_video;}
    public VideoClip T_mobile_indirect1_swab_in_probirka_video { get => t_mobile_indirect1_swab_in_probirka_video;}
    public VideoClip T_mobile_indirect2_probirka_into_cartridge_video { get => t_mobile_indirect2_probirka_into_cartridge_video;}
    public VideoClip T_remove_cap_from_cartridge_desk_video { get => t_remove_cap_from_cartridge_desk_video;}
    public VideoClip T_remove_cap_from_cartridge_desk_video_water { get => t_remove_cap_from_cartridge_desk_video_water;}
    public VideoClip T_close_cap_from_cartridge_desk_video { get => t_close_cap_from_cartridge_desk_video;}
    public VideoClip T_direct_swab_cartridge_video { get => t_direct_swab_cartridge_video;}
    public VideoClip T_indirect_insert_desktop_video { get => t_indirect_insert_desktop_video;}
    public VideoClip T_desktop_swab_new_video { get => t_desktop_swab_new_video;}
    public Sprite Logo_telvomex_left { get => logo_telvomex_left;}
    public Sprite Logo_intro { get => logo_intro;}
    public Sprite Logo_cropped { get => logo_cropped;}
    public Sprite Device_icon_bottom { get => device_icon_bottom;}
    public Sprite Intro_logo_mobile { get => intro_logo_mobile;}
    public Sprite Pic_device_turn_on { get => pic_device_turn_on;}
    public Sprite Pic_device_ready { get => pic_device_ready;}
    public Sprite Options_logo_mobile { get => options_logo_mobile;}
    #endregion


}
