/*
 * Draws primitive crop markers for a level's ecology state in a ring around the ship landing
 * point. One root object holds every marker and remembers the level key it was built for. Refresh
 * discards the root when that key changes; otherwise it empties and rebuilds the root's children,
 * so each call redraws the whole layout from state. Clear tears the root down and resets the key.
 */
using System.Linq;
using UnityEngine;

namespace LethalEcology;

public static class CultivationVisuals
{
    static GameObject _root;
    /// <summary>
    /// Level key the current root was built for, compared on every Refresh; empty means no root is
    /// tied to a level.
    /// </summary>
    static string _levelKey = "";

    public static void Refresh(SelectableLevel level)
    {
        if (level == null)
        {
            return;
        }

        var state = EcologyRuntime.GetOrCreate(level);
        if (state == null)
        {
            return;
        }

        var key = EcologyRuntime.LevelKey(level);
        if (_root != null && _levelKey != key)
        {
            DestroyWithMaterials(_root);
            _root = null;
        }

        if (_root == null)
        {
            _root = new GameObject("LethalEcology_Cultivation");
            _levelKey = key;
        }

        // Object.Destroy is deferred to the end of the frame, so the children stay enumerable
        // while they are queued for removal.
        foreach (Transform child in _root.transform)
        {
            DestroyWithMaterials(child.gameObject);
        }

        var start = StartOfRound.Instance;
        // The centre falls back from the ship landing point to the local player's position, then
        // to the world origin.
        var center = start != null && start.shipLandingPosition != null ? start.shipLandingPosition.position : (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null ? GameNetworkManager.Instance.localPlayerController.transform.position : Vector3.zero);
        var index = 0;
        // Sorting by name keeps each marker's position stable between refreshes.
        foreach (var crop in state.Crops.Values.OrderBy(x => x.Name))
        {
            // Each crop draws one to four markers: an amount of 0 still draws one, and an amount
            // of 10 draws four.
            for (var amount = 0; amount < Mathf.Clamp(crop.Amount, 1, 4); amount++)
            {
                // index runs across all crops, so markers step 47° around the centre on three
                // alternating radii: index 0 at radius 7 and 0°, index 1 at 9.2 and 47°, index 2
                // at 11.4 and 94°, index 3 back at 7 and 141°.
                var angle = index * 47f * Mathf.Deg2Rad;
                var radius = 7f + (index % 3) * 2.2f;
                var position = center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius);
                CreateCrop(crop.Name, position, _root.transform, index);
                index++;
            }
        }
    }

    public static void Plant(SelectableLevel level, CropDef def)
    {
        Refresh(level);
    }

    public static void Clear()
    {
        if (_root != null)
        {
            DestroyWithMaterials(_root);
        }

        _root = null;
        _levelKey = "";
    }

    /// <summary>
    /// Paint gives each marker a material of its own, so the material is destroyed with the marker.
    /// </summary>
    internal static void DestroyWithMaterials(GameObject obj)
    {
        foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
        {
            UnityEngine.Object.Destroy(renderer.sharedMaterial);
        }

        UnityEngine.Object.Destroy(obj);
    }

    /// <summary>
    /// Unlisted crops keep the default green and a height of 0.6.
    /// </summary>
    static void CreateCrop(string name, Vector3 position, Transform parent, int index)
    {
        var normalized = EcoCatalog.Normalize(name);
        Color color = new Color(0.4f, 0.9f, 0.5f);
        float height = 0.6f;
        if (normalized == EcoCatalog.Normalize("Nectar Bloom"))
        {
            color = new Color(1f, 0.55f, 0.2f);
            height = 0.8f;
        }
        else if (normalized == EcoCatalog.Normalize("Saproot"))
        {
            color = new Color(0.35f, 0.7f, 0.3f);
            height = 1.8f;
        }
        else if (normalized == EcoCatalog.Normalize("Glowcap"))
        {
            color = new Color(0.2f, 0.95f, 0.9f);
            height = 0.5f;
        }
        else if (normalized == EcoCatalog.Normalize("Ropevine"))
        {
            color = new Color(0.25f, 0.65f, 0.25f);
            height = 2f;
        }
        else if (normalized == EcoCatalog.Normalize("Ironroot"))
        {
            color = new Color(0.45f, 0.4f, 0.35f);
            height = 0.9f;
        }
        else if (normalized == EcoCatalog.Normalize("Carrion Bloom"))
        {
            color = new Color(0.8f, 0.2f, 0.55f);
            height = 0.7f;
        }

        var stem = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        stem.name = "Crop_" + normalized + "_" + index;
        stem.transform.SetParent(parent, false);
        // Unity's cylinder primitive is two units tall, so a y scale of height × 0.5 with its
        // centre at half height stands a full-height stem on the ground; for height 1.8 the scale
        // is 0.9 and the head sits at 1.95.
        stem.transform.position = position + Vector3.up * (height * 0.5f);
        stem.transform.localScale = new Vector3(0.1f, height * 0.5f, 0.1f);
        Paint(stem, color * 0.6f);

        // Ironroot gets a cube head, Ropevine a tall narrow one, and every other crop a flattened
        // sphere.
        var bloom = GameObject.CreatePrimitive(normalized == EcoCatalog.Normalize("Ironroot") ? PrimitiveType.Cube : PrimitiveType.Sphere);
        bloom.transform.SetParent(parent, false);
        bloom.transform.position = position + Vector3.up * (height + 0.15f);
        bloom.transform.localScale = normalized == EcoCatalog.Normalize("Ropevine") ? new Vector3(0.18f, 0.5f, 0.18f) : new Vector3(0.55f, 0.4f, 0.55f);
        Paint(bloom, color);
    }

    /// <summary>
    /// Removes the collider so the marker takes no part in physics, then gives the renderer a new
    /// Standard-shader material, which DestroyWithMaterials destroys along with the marker.
    /// </summary>
    static void Paint(GameObject obj, Color color)
    {
        var collider = obj.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.Destroy(collider);
        }

        var renderer = obj.GetComponent<Renderer>();
        if (renderer == null)
        {
            return;
        }

        var shader = Shader.Find("Standard");
        var material = shader != null ? new Material(shader) : renderer.material;
        material.color = color;
        renderer.material = material;
    }
}
