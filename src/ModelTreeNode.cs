/*
 * Displays one row of the model tree and expands it on demand. Clicking a group creates rows for
 * its direct children from the project page's prefab, puts them just below itself in sibling order
 * and indents them one level deeper. Clicking again collapses the group and destroys all
 * descendant rows. Clicking a leaf that has a product forwards its data to the project page
 * instead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ModelTreeNode : MonoBehaviour
{
    public Image image;
    public Text text;
    public RectTransform rect;
    public ModelTreeData data;
    List<ModelTreeNode> children = new List<ModelTreeNode>();
    int offset;
    bool childrenInitialized;

    public void SetData(ModelTreeData treeData, int offsetIdx)
    {
        offset = offsetIdx;
        data = treeData;

        if (data.Items.Count > 0)
        {
            image.sprite = BimApp.current.projectPage.treeNodeIconGroup;
            text.text = "+ " + data.Name;
        }
        else
        {
            image.sprite = BimApp.current.projectPage.treeNodeIconElement;
            text.text = data.Name;
        }

        // Each level moves the left edge 40 units, so depth 2 starts at 80.
        rect.offsetMin = new Vector2(40 * offsetIdx, 0);
    }

    public void Collapse()
    {
        foreach (ModelTreeNode child in children)
        {
            // Child rows are siblings in the same container rather than children of this row, so
            // each child collapses its own rows before it is destroyed.
            child.Collapse();
            Destroy(child.gameObject);
        }

        children.Clear();
        childrenInitialized = false;
        text.text = "+ " + data.Name;
    }

    public void OnClick()
    {
        // A leaf without a product falls through to the expand branch, which adds no rows but
        // still shows "- ".
        if (data.Items.Count == 0 && data.ProductID >= 0)
        {
            OnOptionsClick();
            return;
        }

        if (!childrenInitialized)
        {
            int childIdx = transform.GetSiblingIndex() + 1;
            foreach (var child in data.Items)
            {
                ModelTreeNode childNode = Instantiate(BimApp.current.projectPage.treeNodePrefab, BimApp.current.projectPage.treeContent).GetComponent<ModelTreeNode>();
                childNode.SetData(child, offset + 1);

                children.Add(childNode);
                childNode.transform.SetSiblingIndex(childIdx);

                childIdx++;
            }

            childrenInitialized = true;
            text.text = "- " + data.Name;
        }
        else
        {
            Collapse();
        }
    }

    public void OnOptionsClick()
    {
        BimApp.current.projectPage.OnTreeNodeClick(data, Vector3.zero);
    }
}
