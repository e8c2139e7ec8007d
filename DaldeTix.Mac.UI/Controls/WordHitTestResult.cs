namespace DaldeTix.Mac.UI.Controls;

// テキスト位置のヒットテスト結果（ブロック・Run・文字位置）
public readonly record struct WordHitTestResult(int BlockIndex, int RunIndex, int CharOffset);
