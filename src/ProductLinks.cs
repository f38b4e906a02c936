/// <summary>
/// Fixed product URLs; the two get-started properties return the same address.
/// </summary>
internal static class ProductLinks
{
    public static string GetStartedUrl
    {
        get
        {
            return @"https://developer.vendor.example/product/get-started/";
        }
    }

    public static string GetStartedPageUrl
    {
        get
        {
            return @"https://developer.vendor.example/product/get-started/";
        }
    }

    public static string PricingUrl
    {
        get
        {
            return "http://developer.vendor.example/product/pricing";
        }
    }

    public static string OnlineLicenseUrl
    {
        get
        {
            return "http://developer.vendor.example/product/docs/license/online-license/overview.html";
        }
    }

    public static string FaqUrl
    {
        get
        {
            return "https://developer.vendor.example/sales/product-faq/";
        }
    }
}
