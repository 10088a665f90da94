/*
 * A key/value pair of application bookkeeping (AppMeta table), such as the last full sync time.
 */
using System.ComponentModel.DataAnnotations;

namespace PelleZa.Data.Entities;

public class AppMeta
{
    [Key]
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
