using UnityEngine;
using TMPro;

namespace QualeVo.CCDS
{

    /// <summary>
    /// UI row of the shopping cart.
    /// Displays the name and price of a single cart item.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Cart Item")]
    public class CCDS_UI_CartItem : ACCDS_Component
    {

        /// <summary>
        /// Cart item data reference.
        /// </summary>
        [Tooltip("Cart entry data (display name, save key, price, item type) shown by this row. Set at runtime when the cart is populated.")]
        public CCDS_CartItem item;

        /// <summary>
        /// Item name label reference.
        /// </summary>
        [Tooltip("Label that shows the human-readable name of the item in this cart row.")]
        public TextMeshProUGUI itemNameText;

        /// <summary>
        /// Price label reference.
        /// </summary>
        [Tooltip("Label that shows the formatted price ($X) of the item in this cart row.")]
        public TextMeshProUGUI priceText;

        /// <summary>
        /// Set up the cart item with values.
        /// </summary>
        /// <param name="newItem">Cart item to display.</param>
        public void SetItem(CCDS_CartItem newItem)
        {
            // A null item leaves the previous item and labels as they were.
            if (newItem == null)
            {
                CCDS.DebugLogWarning("SetItem called with null item!");
                return;
            }

            item = newItem;

            // A missing label only logs a warning; the item is still stored and the other label is
            // still set.
            if (itemNameText != null)
                itemNameText.text = item.itemName;
            else
                CCDS.DebugLogWarning("itemNameText is null in CCDS_UI_CartItem!");

            if (priceText != null)
                priceText.text = "$ " + item.price.ToString("F0");
            else
                CCDS.DebugLogWarning("priceText is null in CCDS_UI_CartItem!");
        }

    }

}
