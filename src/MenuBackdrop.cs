/*
 * Sways a camera slowly sideways around its start position. When the camera has a target texture
 * and the pipeline supports render requests for it, the camera is disabled and rendered by request
 * at about thirty frames per second; otherwise it keeps rendering normally every frame.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(Camera))]
public sealed class MenuBackdrop : MonoBehaviour
{
    private const double RefreshInterval = 1.0 / 30.0;
    private Camera cityCamera;
    private Vector3 origin;
    private UniversalRenderPipeline.SingleCameraRequest renderRequest;
    private double nextRenderAt;
    private System.Collections.IEnumerator Start()
    {
        cityCamera = GetComponent<Camera>();
        origin = transform.position;
        yield return null;
        var request = new UniversalRenderPipeline.SingleCameraRequest
        { destination = cityCamera.targetTexture };
        // Without a target texture or request support, renderRequest stays null and the camera is
        // left enabled.
        if (request.destination != null && RenderPipeline.SupportsRenderRequest(cityCamera, request))
        {
            renderRequest = request;
            nextRenderAt = Time.unscaledTimeAsDouble;
            cityCamera.enabled = false;
        }
    }

    private void LateUpdate()
    {
        double now = Time.unscaledTimeAsDouble;
        // Waits for the next slot, except when the target texture is not created, which forces an
        // immediate render.
        if (renderRequest != null && now < nextRenderAt && renderRequest.destination.IsCreated()) return;
        // The drift repeats about every 35 seconds (2π / 0.18) and reaches 0.65 units to either
        // side along the camera's right axis.
        float drift = Mathf.Sin((float)(now * 0.18)) * 0.65f; 
        transform.position = origin + transform.right * drift;
        if (renderRequest != null)
        {
            RenderPipeline.SubmitRenderRequest(cityCamera, renderRequest);
            // Example: a slot at 1.0 rendered at 1.01 sets the next slot to 1.0333; after a stall
            // to 1.2 it becomes 1.2, so missed slots are skipped rather than rendered in a burst.
            nextRenderAt = System.Math.Max(nextRenderAt + RefreshInterval, now);
        }
    }

    private void OnDisable()
    {
        // The camera is re-enabled only when Start had disabled it for request rendering.
        if (renderRequest != null && cityCamera != null) cityCamera.enabled = true;
        renderRequest = null;
    }
}
