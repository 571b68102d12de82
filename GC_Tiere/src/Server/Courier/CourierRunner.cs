/*
 * When this component is destroyed, it calls Show.Unhush.
 */
using UnityEngine;

namespace GC.Server.Courier;

internal sealed class CourierRunner : MonoBehaviour
{
    private void OnDestroy()
    {
        Show.Unhush();
    }
}
