/*
 * Holds a named tree of model items in which a ProductID of -1 marks a node without a product.
 * GetProducts walks the tree depth first, parents before children, and collects every ID of zero
 * or more.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ModelTreeData
{
    public string Name = "";
    public int ProductID = -1;
    public List<ModelTreeData> Items = new List<ModelTreeData>();

    public List<int> GetProducts()
    {
        var ret = new List<int>();
        GetNodeProducts(this, ret);
        return ret;
    }

    public static void GetNodeProducts(ModelTreeData item, List<int> result)
    {
        if (item.ProductID >= 0)
        {
            result.Add(item.ProductID);
        }

        foreach (ModelTreeData child in item.Items)
        {
            GetNodeProducts(child, result);
        }
    }
}
