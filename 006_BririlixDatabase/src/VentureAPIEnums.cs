namespace Bririlix.Database
{
    /// <summary>
    /// Values are explicit and not contiguous, so a new member needs its own explicit number.
    /// </summary>
    public enum ImageTypes
    {
        ThumbnailJpg = 0,
        NutritionalLandscape = 1,
        NutritionalPortrait = 3,
        Thumbnail = 10,
        ThreeDModelObjects = 13
    }

    public enum AdvertisementTypes
    {
        /// <summary>
        /// Numbering starts at 1, so zero is not a defined advertisement type.
        /// </summary>
        MenuBarImage = 1,
        CarouselImage, // 2
        MarqueeImage, // 3
        CarouselVideo, // 4
        Screensaver, // 5
        MarqueeImageSmall, // 6
        SplitScreenVideoSmall, // 7
        SplitScreenVideoLarge, // 8
        /// <summary>
        /// A menu bar banner that shows the default image instead of stored content.
        /// </summary>
        MenuBarImageStatic // 9
    }
    public enum PaymentType
    {
        /// <summary>
        /// UNKNOWN takes 0, so an unset PaymentType field reads as UNKNOWN.
        /// </summary>
        UNKNOWN,
        STORED_VALUE,
        CREDIT_CARD,
        CASH,
        BADGE,
        /// <summary>
        /// Paid with credit held by the control board.
        /// </summary>
        UCB
    }
}
