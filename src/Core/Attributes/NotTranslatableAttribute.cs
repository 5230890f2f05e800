namespace OptiLanguageMaster.Core.Attributes;

/// <summary>Marks a content property that the admin pages must not offer for translation.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class NotTranslatableAttribute : Attribute
{
}
