// Stand-in for the game's electronic locks (Keypad, ElectronicSafe): a code with limited code and fuse attempts.
using Fusion;
using UnityEngine;

public class Keypad : NetworkBehaviour
{
    public int attemptsLeft, attemptsLeftForFuse, code;
    public bool codeGenerated, isUnlocked;
    private int copsAmount;

    public override void Spawned()
    {
        if (!HasStateAuthority || codeGenerated) return;
        code = Random.Range(1000, 10000);
        codeGenerated = true;
        RPC_SetAttempts(3, 2, 2);
    }

    public void RPC_SetAttempts(int attempts, int fuseAttempts, int cops)
    {
        attemptsLeft = attempts;
        attemptsLeftForFuse = fuseAttempts;
        copsAmount = cops;
    }

    public void RPC_AttemptsLower() => attemptsLeft = Mathf.Max(0, attemptsLeft - 1);
    public void RPC_AttemptsLowerFuse() => attemptsLeftForFuse = Mathf.Max(0, attemptsLeftForFuse - 1);
}

public class ElectronicSafe : NetworkBehaviour
{
    public int attemptsLeft, attemptsLeftForFuse, code;
    public bool codeGenerated, blockCodeMinigame, blockFuseMinigame;

    public override void Spawned()
    {
        if (!HasStateAuthority || codeGenerated) return;
        code = Random.Range(100000, 1000000);
        codeGenerated = true;
        RPC_SetAttempts(3, 3);
    }

    public void RPC_SetAttempts(int attempts, int fuseAttempts)
    {
        attemptsLeft = attempts;
        attemptsLeftForFuse = fuseAttempts;
    }

    public void RPC_AttemptsLower() => attemptsLeft = Mathf.Max(0, attemptsLeft - 1);
    public void RPC_AttemptsLowerFuse() => attemptsLeftForFuse = Mathf.Max(0, attemptsLeftForFuse - 1);
}
