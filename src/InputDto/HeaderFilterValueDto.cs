/*
 * Pairs an untyped value with a text string.
 */
namespace Bpm.DynamicQL.InputDto;

public class HeaderFilterValueDto
{
    public object Value { get; set; }
    public string Text { get; set; }
}
