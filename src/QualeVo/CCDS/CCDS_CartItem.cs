namespace QualeVo.CCDS
{
    /// <summary>
    /// An item in the shopping cart.
    /// </summary>
    [System.Serializable]
    public class CCDS_CartItem
    {
        /// <summary>
        /// Shown name of the item.
        /// </summary>
        public string itemName;

        /// <summary>
        /// Price of the item.
        /// </summary>
        public float price;
    }
}
