/*
 * Wraps the session icon widget: the icon is the Image's sprite, read and set directly, and one
 * switch turns the select and clear buttons on or off together.
 */
using UnityEngine;
using UnityEngine.UI;

public class SessionIconHandler : MonoBehaviour
{
    [SerializeField] private Image IconImage;
    [SerializeField] private Button SelectButton;
    [SerializeField] private Button ClearButton;

    public Sprite GetIcon()
    {
        return IconImage.sprite;
    }

    public void SetIcon(Sprite icon)
    {
        IconImage.sprite = icon;
    }

    public void SetInteractable(bool isInteractable)
    {
        SelectButton.interactable = isInteractable;
        ClearButton.interactable = isInteractable;
    }
}
