// Stand-in for Unity's in-app purchasing plug-in (UnityEngine.Purchasing): the billing stand-in.
// The store answers every purchase as not paid, unless a test has paid for it with Store.MarkPaid.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason
    {
        PaymentDeclined = 5
    }

    public class ProductDefinition
    {
        internal ProductDefinition(string id)
        {
            this.id = id;
        }

        public string id { get; }
    }

    public class Product
    {
        internal Product(string id)
        {
            definition = new ProductDefinition(id);
        }

        public ProductDefinition definition { get; }
    }

    // The store. Not a component, so that the player's `call` command cannot reach it.
    public static class Store
    {
        static readonly Dictionary<string, int> paid = new Dictionary<string, int>();

        // FOR TESTS ONLY: the next purchase of this product is paid (once per call).
        public static void MarkPaid(string productId)
        {
            lock (paid)
            {
                paid[productId] = (paid.TryGetValue(productId, out int n) ? n : 0) + 1;
            }
        }

        internal static bool TakePayment(string productId)
        {
            lock (paid)
            {
                if (paid.TryGetValue(productId, out int n) && n > 0)
                {
                    paid[productId] = n - 1;
                    return true;
                }
                return false;
            }
        }

        internal static void Reset()
        {
            lock (paid)
            {
                paid.Clear();
            }
        }
    }

    // A button that buys a product: put it on a GameObject with a Button; a click asks the store.
    public class PurchaseButton : MonoBehaviour
    {
        [Serializable]
        public class OnPurchaseCompletedEvent : UnityEvent<Product>
        {
        }

        [Serializable]
        public class OnPurchaseFailedEvent : UnityEvent<Product, PurchaseFailureReason>
        {
        }

        public string productId;
        public OnPurchaseCompletedEvent onPurchaseComplete;
        public OnPurchaseFailedEvent onPurchaseFailed;

        void Start()
        {
            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.RemoveListener(buy);
                button.onClick.AddListener(buy);
            }
        }

        void buy()
        {
            Product product = new Product(productId);
            if (Store.TakePayment(productId))
            {
                onPurchaseComplete.Invoke(product);
            }
            else
            {
                onPurchaseFailed.Invoke(product, PurchaseFailureReason.PaymentDeclined);
            }
        }
    }
}
