namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
    /// <summary>Whether an authorization attribute lets the request through.</summary>
    public enum AuthResult
    {
        No,
        Yes
    }
}
