/*
 * Request bodies for creating a server or a channel, checked by data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Zalbero.Shared.Models;

public class CreateServerRequest
{
    [Required(ErrorMessage = "Server name is required")]
    [MaxLength(100, ErrorMessage = "Server name cannot exceed 100 characters")]
    public string Name { get; set; } = string.Empty;
}

public class CreateChannelRequest
{
    /// <summary>
    /// Carries no validation attribute, so an omitted value leaves the enum's default.
    /// </summary>
    public ChannelType Type { get; set; }

    [Required(ErrorMessage = "Channel name is required")]
    [MaxLength(100, ErrorMessage = "Channel name cannot exceed 100 characters")]
    [RegularExpression(@"^[\w-]+$", ErrorMessage = "Channel name can only contain letters, numbers, underscores, and hyphens")]
    public string Name { get; set; } = string.Empty;
}
