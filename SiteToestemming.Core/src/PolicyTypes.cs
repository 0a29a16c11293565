namespace SiteToestemming.Core;

public enum Category
{
    Games,
    SocialMedia,
    VideoStreaming,
    AdultContent
}

public enum DecisionReason
{
    ExplicitBlock,
    ExplicitAllow,
    RestrictedCategory,
    DefaultAllow
}

public enum ExplicitRuleAction
{
    Allow,
    Block
}

public enum RequestStatus
{
    Pending,
    Denied
}

/// <summary>
/// NotProtected means no child is set up or the filter is not running.
/// </summary>
public enum ProtectionStatus
{
    Active,
    Partial,
    NotProtected
}

/// <summary>
/// Read returns a detached copy; Update reads, changes and writes the policy as one step.
/// </summary>
public interface IPolicyStore
{
    PolicyState Read();

    T Update<T>(Func<PolicyState, T> change);
}

public static class CategoryNames
{
    public static string ToDutch(Category category) => category switch
    {
        Category.Games => "Games",
        Category.SocialMedia => "Sociale media",
        Category.VideoStreaming => "Video",
        Category.AdultContent => "Inhoud voor volwassenen",
        _ => category.ToString()
    };
}
