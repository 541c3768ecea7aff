/*
 * Gets the device's position once from Unity's location service and keeps it as text in coords.
 * StartGettingCoords runs the GetCoords coroutine only when no attempt is already running. The
 * coroutine waits for the service to start, formats latitude and longitude, and then stops the
 * service. On timeout or failure the flag is cleared so a later call can try again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CoordinatesLocator : MonoBehaviour
{

    /// <summary>
    /// Stays empty until a fix succeeds; then it holds "Location: lat lon" followed by a map link.
    /// </summary>
    internal string coords = "";

    bool startedLocation = false;

    public void StartGettingCoords()
    {
        // Prevents a second coroutine from starting while one is running or after a successful
        // fix.
        if (!startedLocation)
        {
            Debug.Log("Location... Initing location");
            startedLocation = true;
            StartCoroutine(GetCoords());
        }
    }


    // Тут мы получаем координаты
    IEnumerator GetCoords()
    {
        if (!Input.location.isEnabledByUser)
        {
            Debug.Log("Location... !Input.location.isEnabledByUser");
            yield break;
        }

        // Начинаем слушать координаты
        Input.location.Start();

        Debug.Log("Location... Started location service");

        // Продолжаем слушать
        int maxWait = 20;
        // Checks once per second while maxWait counts down from 20.
        while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)       // Ждем, пока сервис запустится, но не более 20 секунд
        {
            maxWait--;
            Debug.Log("Location... maxWait = " + maxWait);
            yield return new WaitForSeconds(1);
        }

        Debug.Log("Location... Something changed...");

        // Если прошло 20 секунд с момента запуска сервиса, выходим
        if (maxWait < 1)
        {
            Debug.Log("Location... Timed out");
            Input.location.Stop();
            startedLocation = false;
            yield break;
        }

        // Если не получились координаты
        if (Input.location.status == LocationServiceStatus.Failed)
        {
            Debug.Log("Location... Unable to determine device location");
            Input.location.Stop();
            startedLocation = false;
            yield break;
        }
        // Если мы получили координаты
        else
        {
            Debug.Log("Location... Got location!");
            string lat, lon;
            // ToString follows the current culture, which can use a decimal comma; replacing it
            // keeps the link valid, so "55,75" becomes "55.75".
            lat = Input.location.lastData.latitude.ToString().Replace(",", ".");
            lon = Input.location.lastData.longitude.ToString().Replace(",", ".");

            coords = ("Location: " + lat + " " + lon + "    https://www.google.ru/maps/place/" + lat + "," + lon);

            Debug.Log(coords);
        }

        Debug.Log("Location... Stopping");

        // Если все получилось, останавливаем сервис, чтобы сэкономить ресурс телефона
        Input.location.Stop();
    }
}
