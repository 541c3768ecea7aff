/*
 * Copies video clips, sprites, a default save path and a brand word from a SharedLinks asset onto
 * this scene's video players, sprites and legal label. ApplyAllData runs Init first, so the static
 * word and the save path are set before anything else. It then assigns every clip and sprite from
 * the matching asset property. Last, it rewrites the legal label's text according to that word.
 * Some target fields are checked for null and skipped; the rest must be wired in the inspector.
 */
using TelvoMex;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;
using System;
using ZXing;
using Newtonsoft.Json;

public class LinkShareController : MonoBehaviour
{
    /// <summary>
    /// Source of every clip, sprite, path and word used below; ApplyAllData and Init read it
    /// without a null check, so it must be assigned.
    /// </summary>
    [SerializeField]
    SharedLinks sLinks;

    [Header("Tutorials Init")]
    [SerializeField]
    VideoPlayer t_unpacking_video;

    [Header("Tutorials Common")]
    [SerializeField]
    VideoPlayer t_remove_foil_video;
    [SerializeField]
    VideoPlayer t_insert_cartridge_video;
    [SerializeField]
    VideoPlayer t_remove_cap_from_cartridge_video;
    [SerializeField]
    VideoPlayer t_unpack_swab_video;

    [Header("Tutorials Zabor type")]
    [SerializeField]
    VideoPlayer t_screen_mobile_nasal_video;

    [Header("Tutorials Other")]
    [SerializeField]
    VideoPlayer T_direct_swab_in_cartridge_in_device_video;

    [SerializeField]
    VideoPlayer t_close_cartridge_in_device_video;

    [SerializeField]
    VideoPlayer t_mobile_indirect1_swab_in_probirka_video;

    [SerializeField]
    VideoPlayer t_mobile_indirect2_probirka_into_cartridge_video;

    [Header("Tutorials Desktop stuff")]
    [SerializeField]
    VideoPlayer t_remove_cap_from_cartridge_desk_video;

    [SerializeField]
    VideoPlayer t_remove_cap_from_cartridge_desk_video_water;

    [SerializeField]
    VideoPlayer t_close_cap_from_cartridge_desk_video;

    [SerializeField]
    VideoPlayer t_direct_swab_cartridge_video;

    [SerializeField]
    VideoPlayer t_indirect_insert_desktop_video;

    [Header("Tutorials utm vtm")]
    [SerializeField]
    VideoPlayer t_desktop_swab_new_video;

    [Header("Logos and stuff")]
    [SerializeField]
    UI2DSprite logo_telvomex_left;

    [SerializeField]
    UI2DSprite logo_intro;

    [SerializeField]
    UI2DSprite logo_cropped;

    [Header("Device icon")]
    [SerializeField]
    UI2DSprite device_icon_bottom;

    [Header("Mobile stuff")]
    [SerializeField]
    UI2DSprite intro_logo_mobile;

    [SerializeField]
    UI2DSprite pic_device_turn_on;

    [SerializeField]
    UI2DSprite pic_device_ready;

    [SerializeField]
    UI2DSprite options_logo_mobile;

    [Space]
    [SerializeField]
    UILabel legalLabel;

    /// <summary>
    /// Static, so it holds the word from the most recent Init across all instances; ApplyAllData's
    /// label rewrite depends on it.
    /// </summary>
    public static string telvomex_word;

    /// <summary>
    /// Fills the save path only in play mode and only when it is exactly empty; a null path is left
    /// as it is. For example, a DefaultPath of "Data" gives "C:\Data". The brand word is refreshed
    /// on every call, in or out of play mode.
    /// </summary>
    public void Init()
    {
        if (Application.isPlaying)
        {
            if (MainDataStorage.self.basicParamsData.savePath == "")
            {
                MainDataStorage.self.basicParamsData.savePath = "C:\\" + sLinks.DefaultPath;
            }
        }
        telvomex_word = sLinks.Telvomex_word;
    }

    public void ApplyAllData()
    {
        // Must run first so telvomex_word is current when the legal label is rewritten at the end.
        Init();
        Debug.Log("ApplyAllData clicked");
        // These players, plus the ones at 135 and 149, have no null check; an unassigned one
        // throws and leaves every later clip and sprite unassigned.
        t_unpacking_video.clip = sLinks.T_unpacking_video;
        t_remove_foil_video.clip = sLinks.T_remove_foil_video;
        t_insert_cartridge_video.clip = sLinks.T_insert_cartridge_video;
        t_remove_cap_from_cartridge_video.clip = sLinks.T_remove_cap_from_cartridge_video;
        t_unpack_swab_video.clip = sLinks.T_unpack_swab_video;

        t_screen_mobile_nasal_video.clip = sLinks.T_screen_mobile_nasal_video;

        // Optional players are skipped when not wired, so scenes without them still get the
        // remaining assignments.
        if (T_direct_swab_in_cartridge_in_device_video != null)
            T_direct_swab_in_cartridge_in_device_video.clip = sLinks.T_direct_swab_in_cartridge_in_device_video;

        if (t_close_cartridge_in_device_video != null)
            t_close_cartridge_in_device_video.clip = sLinks.T_close_cartridge_in_device_video;

        if (t_mobile_indirect1_swab_in_probirka_video != null)
            t_mobile_indirect1_swab_in_probirka_video.clip = sLinks.T_mobile_indirect1_swab_in_probirka_video;

        if (t_mobile_indirect2_probirka_into_cartridge_video != null)
            t_mobile_indirect2_probirka_into_cartridge_video.clip = sLinks.T_mobile_indirect2_probirka_into_cartridge_video;

        t_remove_cap_from_cartridge_desk_video.clip = sLinks.T_remove_cap_from_cartridge_desk_video;

        if (t_remove_cap_from_cartridge_desk_video_water != null)
            t_remove_cap_from_cartridge_desk_video_water.clip = sLinks.T_remove_cap_from_cartridge_desk_video_water;

        if (t_close_cap_from_cartridge_desk_video != null)
            t_close_cap_from_cartridge_desk_video.clip = sLinks.T_close_cap_from_cartridge_desk_video;

        if (t_direct_swab_cartridge_video != null)
            t_direct_swab_cartridge_video.clip = sLinks.T_direct_swab_cartridge_video;

        if (t_indirect_insert_desktop_video != null)
            t_indirect_insert_desktop_video.clip = sLinks.T_indirect_insert_desktop_video;

        t_desktop_swab_new_video.clip = sLinks.T_desktop_swab_new_video;


        // Sprites are all optional and are assigned only when the field is wired.
        if (logo_telvomex_left != null)
            logo_telvomex_left.sprite2D = sLinks.Logo_telvomex_left;
        if (logo_intro != null)
            logo_intro.sprite2D = sLinks.Logo_intro;
        if (logo_cropped != null)
            logo_cropped.sprite2D = sLinks.Logo_cropped;

        if (device_icon_bottom != null)
            device_icon_bottom.sprite2D = sLinks.Device_icon_bottom;

        if (intro_logo_mobile != null)
            intro_logo_mobile.sprite2D = sLinks.Intro_logo_mobile;
        if (pic_device_turn_on != null)
            pic_device_turn_on.sprite2D = sLinks.Pic_device_turn_on;
        if (pic_device_ready != null)
            pic_device_ready.sprite2D = sLinks.Pic_device_ready;
        if (options_logo_mobile != null)
            options_logo_mobile.sprite2D = sLinks.Options_logo_mobile;

        // The four accepted spellings are distinct, so at most one branch runs. Replace is
        // case-sensitive, so only exact-case occurrences of the other word are swapped. A word
        // matching none of the four spellings writes the text back unchanged.
        if (legalLabel != null)
        {
            string legalLabel_text = legalLabel.text;
            if (telvomex_word == "Telvomex" || telvomex_word == "TelvoMex")
            {
                legalLabel_text = legalLabel_text.Replace("GenPad", "TelvoMex");
            }
            if (telvomex_word == "Genpad" || telvomex_word == "GenPad")
            {
                legalLabel_text = legalLabel_text.Replace("TelvoMex", "GenPad");
            }
            legalLabel.text = legalLabel_text;
        }
    }
}
