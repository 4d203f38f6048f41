using UnityEngine;

/**
 * Asks the user once, after the app has been used a few times, to rate it in the store.
 */
public class RateAppScript : MonoBehaviour
{
    public int requiredLaunches = 5;
    public string storeUrl = "market://details?id=de.lorretro.lorretrobim";

    public void ShowIfRequired()
    {
        if (PlayerPrefs.GetInt("rateApp_done", 0) == 1)
            return;

        int launches = PlayerPrefs.GetInt("rateApp_launches", 0) + 1;
        PlayerPrefs.SetInt("rateApp_launches", launches);
        if (launches >= requiredLaunches)
        {
            PlayerPrefs.SetInt("rateApp_done", 1);
            gameObject.SetActive(true);
        }
        PlayerPrefs.Save();
    }

    public void OnClick_Rate()
    {
        gameObject.SetActive(false);
        Application.OpenURL(storeUrl);
    }

    public void OnClick_Dismiss()
    {
        gameObject.SetActive(false);
    }
}
