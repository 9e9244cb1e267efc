/*
 * Renders sourceCamera into a low-resolution, point-filtered RenderTexture and shows it on the
 * RawImage to give a pixelated look. ApplyScaling divides the canvas height by the selected
 * reference height, rounds to an integer factor of at least 2 and sizes the texture to the canvas
 * size divided by that factor. Update reruns it whenever the canvas rect changes, and the mode
 * setters rerun it right away. The texture belongs to this component: it is detached from the
 * camera and image and destroyed on disable and destroy, and rebuilt on enable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using System;

// Ensure this script is attached to a GameObject with a RawImage component
[RequireComponent(typeof(RawImage))]
public class PixelPerfectScaler : MonoBehaviour
{
    // This will be available in the Inspector as a dropdown
    public ReferenceWidthMode referenceWidthMode = ReferenceWidthMode._960p;

    // Reference to the source 3D camera that will render the scene
    public Camera sourceCamera; 
    
    // Manages its own RenderTexture
    private RenderTexture managedRenderTexture; 

    // Cached components for performance
    private RawImage _rawImage;
    private RectTransform _rectTransform;
    private Canvas _canvas;
    private RectTransform _canvasRectTransform;

    // For checking canvas dimension changes
    private float _lastCanvasWidth = 0f;
    private float _lastCanvasHeight = 0f;
    

    // Public method to set the reference width mode, suitable for UnityEvents (like a UI Dropdown)
    public void SetReferenceWidthMode(ReferenceWidthMode mode)
    {
        referenceWidthMode = mode;
        // Apply scaling immediately if the script is active and configured
        if (gameObject.activeInHierarchy && enabled)
        {
            ApplyScaling();
        }
    }

    // Overload for using an int parameter (e.g., directly from a UI Dropdown.value changed event)
    public void SetReferenceWidthMode(int modeIndex)
    {
        // IsDefined checks the numeric value, so the index must equal a defined ReferenceWidthMode
        // value; others are only logged.
        if (Enum.IsDefined(typeof(ReferenceWidthMode), modeIndex))
        {
            SetReferenceWidthMode((ReferenceWidthMode)modeIndex);
        }
        else
        {
            Debug.LogWarning($"PixelPerfectScaler: Invalid reference width mode index {modeIndex}", this);
        }
    }

    void Awake()
    {
        _rawImage = GetComponent<RawImage>();
        _rectTransform = GetComponent<RectTransform>();
        _canvas = GetComponentInParent<Canvas>();

        // Setting enabled to false here also stops Update and OnEnable from ever applying scaling.
        if (_canvas == null)
        {
            Debug.LogError("PixelPerfectScaler: Requires a Canvas in its parent hierarchy. Disabling.", this);
            enabled = false; 
            return;
        }
        _canvasRectTransform = _canvas.GetComponent<RectTransform>();
    }

    void Update()
    {
        if (_canvasRectTransform == null) return;

        Rect currentCanvasRect = _canvasRectTransform.rect;
        
        // Changes of 0.01 or less are ignored, so float noise does not rebuild the texture every
        // frame.
        if (Mathf.Abs(currentCanvasRect.width - _lastCanvasWidth) > 0.01f ||
            Mathf.Abs(currentCanvasRect.height - _lastCanvasHeight) > 0.01f)
        {
            if (gameObject.activeInHierarchy && _rawImage != null && _canvas != null)
            {
                ApplyScaling();
            }
        }
    }

    void ApplyScaling()
    {
        if (_rawImage == null || _canvas == null || _canvasRectTransform == null)
        {
            return;
        }

        Rect canvasPixelRect = _canvasRectTransform.rect;
        
        float canvasPixelWidth = canvasPixelRect.width;
        float canvasPixelHeight = canvasPixelRect.height;

        // In Screen Space Camera mode the camera's pixel size replaces the canvas rect size in the
        // calculation.
        if (_canvas.renderMode == RenderMode.ScreenSpaceCamera && _canvas.worldCamera != null)
        {
            canvasPixelWidth = _canvas.worldCamera.pixelWidth; 
            canvasPixelHeight = _canvas.worldCamera.pixelHeight; 
        }

        float currentReferenceHeightValue;
        switch (referenceWidthMode)
        {
            case ReferenceWidthMode._480p:
                currentReferenceHeightValue = 480f;
                break;
            case ReferenceWidthMode._960p:
                currentReferenceHeightValue = 540f;
                break;
            case ReferenceWidthMode._1920p:
                currentReferenceHeightValue = 1080f;
                break;
            case ReferenceWidthMode.Native:
                // Native makes the factor round to 1, which the minimum below lifts to 2, so this
                // mode still renders at half size.
                currentReferenceHeightValue = canvasPixelHeight; 
                break;
            default:
                currentReferenceHeightValue = 540f; 
                break;
        }
        
        // Recorded before the size check below, so a zero-sized canvas is not retried every frame
        // until its size changes again.
        _lastCanvasWidth = canvasPixelRect.width;
        _lastCanvasHeight = canvasPixelRect.height;

        if (canvasPixelWidth <= 0 || canvasPixelHeight <= 0)
        {
            return; 
        }

        // Example at 1920x1080 with _960p: 1080/540 = 2, giving a 960x540 texture; at 2560x1440
        // the factor rounds from 2.67 to 3, giving 853x480. _480p at 1080 also rounds to 2.
        int idealScaleFactor = Mathf.RoundToInt(canvasPixelHeight / currentReferenceHeightValue);
        idealScaleFactor = Mathf.Max(2, idealScaleFactor); 

        int pixelatedWidth = Mathf.FloorToInt(canvasPixelWidth / idealScaleFactor);
        int pixelatedHeight = Mathf.FloorToInt(canvasPixelHeight / idealScaleFactor);

        // Keeps each dimension at least 1 pixel on very small canvases.
        pixelatedWidth = Mathf.Max(1, pixelatedWidth);
        pixelatedHeight = Mathf.Max(1, pixelatedHeight);

        // Any mismatch in the listed properties releases the old texture and builds a new one.
        if (managedRenderTexture == null || 
            managedRenderTexture.width != pixelatedWidth || 
            managedRenderTexture.height != pixelatedHeight || 
            managedRenderTexture.format != RenderTextureFormat.ARGB32 ||
            managedRenderTexture.filterMode != FilterMode.Point ||
            managedRenderTexture.useDynamicScale == false)
        {
            ReleaseAndDestroyRenderTexture(); 

            if (pixelatedWidth > 0 && pixelatedHeight > 0)
            {
                // Define descriptor values
                var colorFormatToUse = UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat;
                var depthStencilFormatToUse = UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat_S8_UInt;

                // Create descriptor instance and set all properties
                RenderTextureDescriptor rtDescriptor = new RenderTextureDescriptor(
                    pixelatedWidth,
                    pixelatedHeight,
                    colorFormatToUse,
                    depthStencilFormatToUse)
                {
                    useMipMap = false, 
                    autoGenerateMips = false 
                };

                managedRenderTexture = new RenderTexture(rtDescriptor);
                managedRenderTexture.name = "PixelPerfectScaler_ManagedRT"; 
                managedRenderTexture.filterMode = FilterMode.Point; 
                
                // On failure the texture is destroyed here, so the branches below detach it from
                // the camera and clear the image.
                if (!managedRenderTexture.Create())
                {
                    Debug.LogError("PixelPerfectScaler: Failed to create RenderTexture.", this);
                    ReleaseAndDestroyRenderTexture(); 
                }
            }
        }
        
        if (sourceCamera != null)
        {
            if (managedRenderTexture != null && managedRenderTexture.IsCreated())
            {
                // Compared first so targetTexture is only assigned when it actually differs.
                if (sourceCamera.targetTexture != managedRenderTexture)
                {
                    sourceCamera.targetTexture = managedRenderTexture;
                }
            }
            else 
            {
                if (sourceCamera.targetTexture == managedRenderTexture && managedRenderTexture != null) 
                {
                    sourceCamera.targetTexture = null; 
                }
            }
        }

        if (managedRenderTexture != null && managedRenderTexture.IsCreated())
        {
            _rawImage.texture = managedRenderTexture;
        }
        else 
        {
            if (_rawImage != null) _rawImage.texture = null; 
            // With no usable texture the image is emptied and shrunk to zero size.
            if (_rectTransform != null) _rectTransform.sizeDelta = Vector2.zero;
        }
    }
    
    private void ReleaseAndDestroyRenderTexture()
    {
        if (managedRenderTexture != null)
        {
            // Detached from the image and camera before release so neither keeps pointing at a
            // destroyed texture.
            if (_rawImage != null && _rawImage.texture == managedRenderTexture)
            {
                _rawImage.texture = null;
            }
            if (sourceCamera != null && sourceCamera.targetTexture == managedRenderTexture)
            {
                sourceCamera.targetTexture = null;
            }
            
            managedRenderTexture.Release(); 
            
            // Use Application.isPlaying to differentiate between play mode and edit mode.
            if (Application.isPlaying)
            {
                // Destroy is deferred and works in play mode, while in edit mode Unity only allows
                // DestroyImmediate.
                Destroy(managedRenderTexture);
            }
            else
            {
                DestroyImmediate(managedRenderTexture);
            }
            managedRenderTexture = null;
        }
    }

    /// <summary>
    /// Re-fetches any missing cached components and rebuilds the texture that OnDisable destroyed.
    /// </summary>
    void OnEnable()
    {
        if (_rawImage == null) _rawImage = GetComponent<RawImage>();
        if (_rectTransform == null) _rectTransform = GetComponent<RectTransform>();
        if (_canvas == null) _canvas = GetComponentInParent<Canvas>();
        if (_canvas != null && _canvasRectTransform == null) _canvasRectTransform = _canvas.GetComponent<RectTransform>();

        if (this.enabled && _rawImage != null && _canvas != null && _canvasRectTransform != null)
        {
            ApplyScaling();
        }
    }

    void OnDisable()
    {
        ReleaseAndDestroyRenderTexture(); 
    }
    
    void OnDestroy()
    {
        ReleaseAndDestroyRenderTexture(); 
    }

    void OnValidate()
    {
        if (_rawImage == null) _rawImage = GetComponent<RawImage>();
        if (_rectTransform == null) _rectTransform = GetComponent<RectTransform>();
        if (_canvas == null) _canvas = GetComponentInParent<Canvas>();
        if (_canvas != null && _canvasRectTransform == null) _canvasRectTransform = _canvas.GetComponent<RectTransform>();

        // Inspector edits rescale only in play mode; in edit mode just the cached components are
        // refreshed.
        if (Application.isPlaying && gameObject.activeInHierarchy && enabled && 
            _rawImage != null && _canvas != null && _canvasRectTransform != null)
        {
            ApplyScaling();
        }
    }
}
