using UnityEngine;

/**
 * Marks a product object of the model and keeps its own material, which the 4D simulation puts back.
 */
public class ProductScript : MonoBehaviour
{
    /// <summary>
    /// Unity serializes this public field, so it can be set in the Inspector.
    /// </summary>
    public Material instanceMaterial;
}
