namespace DaldeTix.Core.Word;

/// <summary>本文を構成するブロック（段落・表・図形・画像・ワードアート）</summary>
public interface IWordBlockModel
{
}
