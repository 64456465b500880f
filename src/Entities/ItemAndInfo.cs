namespace DatabaseEditor.Entities
{
    /// <summary>
    /// A block of the printed manual with the height it takes on the page.
    /// </summary>
    public class ItemAndInfo<T>
    {
        /// <summary>
        /// Keeps the block and its measured height.
        /// </summary>
        public ItemAndInfo(T item, double height)
        {
            Item = item;
            Height = height;
        }

        /// <summary>
        /// The block.
        /// </summary>
        public T Item { get; }

        /// <summary>
        /// The measured height.
        /// </summary>
        public double Height { get; }
    }
}
