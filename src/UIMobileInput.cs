using UnityEngine;

/********************************************************************/
/***                        UI Mobile Input                       ***/
/********************************************************************/

/**
 * Base of views that are moved with the fingers: a two-finger touch becomes OnMultiTouch
 * (the move of the fingers' centre relative to the screen height, and the change of their distance),
 * then OnUpdate is called every frame.
 */
public abstract class UIMobileInput : MonoBehaviour
{
    private Vector2 lastPointer1;
    private Vector2 lastPointer2;
    private bool multiTouch;

    protected void Update()
    {
        if (Input.touchCount == 2)
        {
            Vector2 pointer1 = Input.GetTouch(0).position;
            Vector2 pointer2 = Input.GetTouch(1).position;
            if (multiTouch)
            {
                Vector2 normalizedDelta = ((pointer1 + pointer2) - (lastPointer1 + lastPointer2)) / 2 / Screen.height;
                float zoomChangeFactor = Vector2.Distance(pointer1, pointer2) / Mathf.Max(1f, Vector2.Distance(lastPointer1, lastPointer2));
                OnMultiTouch(pointer1, pointer2, normalizedDelta, zoomChangeFactor);
            }
            lastPointer1 = pointer1;
            lastPointer2 = pointer2;
            multiTouch = true;
        }
        else
        {
            multiTouch = false;
        }

        OnUpdate();
    }

    protected abstract void OnMultiTouch(Vector2 pointer1, Vector2 pointer2, Vector2 normalizedDelta, float zoomChangeFactor);

    protected abstract void OnUpdate();
}
