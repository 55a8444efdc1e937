/*
 * Lets a spiral from the configured list be chosen by name or by stepping through it, showing the
 * choice in a preview image. Index -1 means no spiral: the preview then shows the sprite the image
 * had at Start, and the name is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class SpiralChooser : MonoBehaviour
{
    [Serializable]
    public struct SpiralPrefab
    {
        public string name;
        public Sprite image;
    }

    [SerializeField] public SpiralPrefab[] Spirals;
    [SerializeField] private Image spiralPreviewImage;

    private Sprite noneSpiralSprite;
    private int currentSpiralIndex = -1;

    /// <summary>
    /// Case-sensitive match on the first equal name; an unknown name selects none and returns
    /// false.
    /// </summary>
    public bool SetSpiral(string spiralName)
    {
        for (int i = 0; i < Spirals.Length; i++)
        {
            if (Spirals[i].name.Equals(spiralName))
            {
                currentSpiralIndex = i;
                UpdateSpiralPreview();
                return true;
            }
        }

        currentSpiralIndex = -1;
        UpdateSpiralPreview();

        return false;
    }

    public string NextSpiral()
    {
        // From none (-1) this moves to index 0; past the last entry it wraps to 0.
        currentSpiralIndex++;
        if (currentSpiralIndex >= Spirals.Length)
        {
            currentSpiralIndex = 0;
        }
        UpdateSpiralPreview();

        return GetCurrentSpiralName();
    }

    public string PreviousSpiral()
    {
        // From none or index 0 this wraps to the last entry, e.g. index 2 with three spirals.
        currentSpiralIndex--;
        if (currentSpiralIndex < 0)
        {
            currentSpiralIndex = Spirals.Length - 1;
        }
        UpdateSpiralPreview();

        return GetCurrentSpiralName();
    }

    private void UpdateSpiralPreview()
    {
        if(currentSpiralIndex == -1)
        {
            spiralPreviewImage.sprite = noneSpiralSprite;
            return;
        }

        spiralPreviewImage.sprite = Spirals[currentSpiralIndex].image;
    }

    public string GetCurrentSpiralName()
    {
        if(currentSpiralIndex >= 0)
        {
            return Spirals[currentSpiralIndex].name;
        }
        
        return "";
    }

    // Start is called before the first frame update
    void Start()
    {
        // Kept so that choosing none restores the preview's original sprite.
        noneSpiralSprite = spiralPreviewImage.sprite;
    }
}
