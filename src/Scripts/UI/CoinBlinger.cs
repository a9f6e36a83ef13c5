/*
 * Plays the coin-reward animation from a fixed pool of pooled coin objects. SpawnBling picks
 * timing values from the reward size, then scatters coins randomly for rewards of 20 or more, or
 * stacks them upward for smaller ones, and staggers each coin's start. Update waits until
 * activeCoins is back to zero, then raises onFinishedBling once and ends the bling. The object
 * deactivates itself after building the pool, and SpawnBling reactivates it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class CoinBlinger : MonoBehaviour {

    public static CoinBlinger instance;
    public static Action onFinishedBling;

    [NonSerialized]
    public float spawnRadius = 200;

    //For Dispersing the coins
    public AnimationCurve motionCurveA;
    [NonSerialized]
    public float coinMoveADuration = .3f;

    //For Moving Coins to the Center
    public AnimationCurve motionCurveB;
    [NonSerialized]
    public float coinMoveBDuration = .66f;
    [NonSerialized]
    public float coinMoveBDelay = .3f;

    public GameObject blingCoin;

    [NonSerialized]
    public int coinsBeforeReward = 0;
    [NonSerialized]
    public int currentReward = 0;
    [NonSerialized]
    public int activeCoins;

    [NonSerialized]
    public float moveASequenceDelay = 0.004f;
    [NonSerialized]
    public float moveBSequenceDelay = 0.01f;

    private bool blinging;

    [NonSerialized]
    public bool soundPlayed;

    [NonSerialized]
    public BlingCoin[] coins;
    /// <summary>
    /// Ring buffer of pooled coins. A single spawn uses at most 50 of them, and coinIndex starts at
    /// -1 so the first GetCoin returns slot 0.
    /// </summary>
    private int maxCoins = 101;
    private int coinIndex = -1;
    private Transform xForm;
    [NonSerialized]
    public RectTransform canvasRect;

    private AudioSource soundSource;

    /// <summary>
    /// Start sets instance, so instance stays null until this object has been active for one frame.
    /// </summary>
    private void Start() {
        instance = this;
        xForm = transform;
        soundSource = GetComponent<AudioSource>();
        canvasRect = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        CreateCoinPool();
        gameObject.SetActive(false);
    }

    public void CreateCoinPool() {
        coins = new BlingCoin[maxCoins];
        for(int i = 0;i < coins.Length;i++) {
            coins[i] = Instantiate(blingCoin, xForm.position, xForm.rotation).GetComponent<BlingCoin>();
            coins[i].startPos = xForm.position;
            coins[i].xForm.SetParent(xForm, false);
            coins[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Reuses slots in order and wraps after the last one; after slot 100 it returns slot 0 again.
    /// </summary>
    private BlingCoin GetCoin() {
        coinIndex++;
        if(coinIndex == coins.Length) {
            coinIndex = 0;
        }
        return coins[coinIndex];
    }

    /// <summary>
    /// Does nothing without an AudioSource. Rewards of 20 or more play the attached clip and set
    /// soundPlayed; smaller rewards play the small award effect instead.
    /// </summary>
    public void PlaySound() {
        if(soundSource != null) {
            if(currentReward >= 20) {
                soundSource.Play();
                soundPlayed = true;
            } else {
                AudioManager.instance.PlaySoundEffect(AudioManager.SoundType.PresentAwardSmall);
            }
        }
    }

    public void SpawnBling(Vector3 startPos, int amount) {
        gameObject.SetActive(true);

        // Small rewards use slow, widely spaced timing. A reward of 5 starts its coins 0.1 s
        // apart, with B delays of 0, 0.15, 0.3, 0.45 and 0.6 s.
        if(amount < 20) {
            coinMoveADuration = .25f;
            moveASequenceDelay = .1f;
            coinMoveBDelay = 0;
            coinMoveBDuration = .5f;
            moveBSequenceDelay = 0.15f;
        } else {
            moveASequenceDelay = 0.004f;
            coinMoveADuration = .3f;
            // Amounts of 20 or more that match no case keep the B timing fields they last held.
            switch(amount) {
                case 20:
                    coinMoveBDelay = .15f;
                    coinMoveBDuration = 1.155f;
                    moveBSequenceDelay = 0.024f;
                    break;
                case 25:
                    coinMoveBDelay = .15f;
                    coinMoveBDuration = 1.155f;
                    moveBSequenceDelay = 0.022f;
                    break;
                case 50:
                    coinMoveBDelay = .20f;
                    coinMoveBDuration = .99f;
                    moveBSequenceDelay = 0.007f;
                    break;
                case 75:
                   coinMoveBDelay = .20f;
                    coinMoveBDuration = .99f;
                    moveBSequenceDelay = 0.007f;
                    break;
                case 100:
                     coinMoveBDelay = .20f;
                    coinMoveBDuration = .99f;
                    moveBSequenceDelay = 0.007f;
                    break;
                case 200:
                     coinMoveBDelay = .20f;
                    coinMoveBDuration = .99f;
                    moveBSequenceDelay = 0.007f;
                    break;
            }
        }

        currentReward = amount;
        blinging = true;
        soundPlayed = false;
        int spawnCount = amount;
        float moveDelay = 0;

        // At most 50 coins are shown for any reward above 50.
        if(amount > 50) {
            spawnCount = 50;
        }
        for(int i = 0;i < spawnCount;i++) {
            BlingCoin coin = GetCoin();

            coin.startPos = startPos;
            coin.startPos.z = 1;

            if(currentReward >= 20) {
                // Large rewards scatter each coin to a random point within spawnRadius of the
                // start.
                coin.endPos = startPos + (Vector3)UnityEngine.Random.insideUnitCircle * spawnRadius;
            } else {
                // Small rewards stack coins upward. Coin i ends 150 + 25·i units above the start,
                // so a reward of 3 gives 150, 175 and 200.
                coin.endPos = startPos + new Vector3(0, 150 + (i * 25), 0);
            }
           
            coin.endPos.z = 1;

            // The delay accumulates, so coin i begins its first move (i+1)·moveASequenceDelay
            // after the spawn call.
            moveDelay += moveASequenceDelay;
            coin.nextMove = Time.time + moveDelay;
            coin.bMoveDelay = moveBSequenceDelay * i;
            coin.coinValue = 1;
            coin.gameObject.SetActive(true);
            activeCoins++;
            if(amount > 50) {
                // The 50 coins carry the whole amount between them (75: 25 twos and 25 ones; 200: fours).
                coin.coinValue = amount / spawnCount + (i < amount % spawnCount ? 1 : 0);
            }
        }
    }

    private void Update() {
        if(blinging) {
            // Ends the bling only once every active coin has reported back. onFinishedBling is
            // raised once per bling, and coinsBeforeReward is reset to -1.
            if(activeCoins == 0) {
                if(onFinishedBling != null) {
                    onFinishedBling();
                }

                coinsBeforeReward = -1;
                blinging = false;
            }
        }
    }
}
