/// <summary>The kinds of match; Solo is the offline practice run.</summary>
public enum GameMode
{
    Solo,
    OneVsOne,
    TwoVsTwo,
    FiveVsFive,
    FreeForAll,
}
