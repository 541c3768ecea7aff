/*
 * Shows exactly one of three assigned objects at a time, cycles through them on click and saves
 * the chosen index into shared settings.
 */
using System.Collections.Generic;
using UnityEngine;

public class ThreeCovidController : MonoBehaviour
{
    [SerializeField] private GameObject one;
    [SerializeField] private GameObject two;
    [SerializeField] private GameObject three;

    private Dictionary<int, GameObject> binding;

    private int curElement = 0;

    private void Awake()
    {
        Init();
    }

    private void Init()
    {
        binding = new Dictionary<int, GameObject>()
        {
            { 0, one},
            { 1, two},
            { 2, three},
        };
    }

    public void OnClick()
    {
        curElement++;
        // The index wraps around, for example 2 → 3 → 0.
        if (curElement >= binding.Count)
            curElement = 0;

        SetElement(curElement);
    }

    public void SetElement(int i, bool isNeedSave = true)
    {
        // Covers calls made before Awake has run.
        if (binding == null)
            Init();

        curElement = i;

        foreach (var item in binding)
            item.Value.SetActive(false);

        // An index outside 0–2 throws here after every object has already been hidden.
        binding[i].SetActive(true);

        // Pass false when restoring a saved index, so it is not written back.
        if(isNeedSave)
        {
            MainDataStorage.self.basicParamsData.isThreeCovidNew = curElement;
            MainDataStorage.self.SaveDataVersion();
        }

    }
}
