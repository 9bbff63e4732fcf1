/*
 * Shows a timed banner whenever PlayerController raises its static power-up-activated event. It
 * sets the power-up's name, then chains three tweens on this transform and the fill bar: scale in,
 * drain the fill from full to empty, and scale out. Subscription lives only while the component is
 * enabled.
 */
using System;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PowerUpActiveDisplay : MonoBehaviour
{
   /// <summary>
   /// The end scale of the appear tween and the start scale of the disappear tween, so the banner
   /// returns through the same size.
   /// </summary>
   [SerializeField] private Vector3 targetScale = new Vector3(0.2f, 0.2f, 0.2f);
   [SerializeField] private Ease easeAppear = Ease.OutBack;
   [SerializeField] private Ease easeDisappear = Ease.InBack;
   [SerializeField] private TMP_Text powerUpText;
   [SerializeField] private Image fillBarPowerUp;

   private void OnEnable()
   {
      // The event is static and keeps a reference to its handler, so it is removed in OnDisable to
      // stop a disabled or destroyed display from being called.
      PlayerController.OnPowerUpActivated += ShowPowerUp;
   }

   private void OnDisable()
   {
      PlayerController.OnPowerUpActivated -= ShowPowerUp;
   }

   private void ShowPowerUp(PowerUp powerUp, float duration)
   {
      switch (powerUp)
      {
         case PowerUp.Dash: powerUpText.SetText("Dash"); break;
         case PowerUp.Sticky: powerUpText.SetText("Sticky Gloves"); break;
         case PowerUp.Cloak: powerUpText.SetText("Invisibility Cloak"); break;
         case PowerUp.Juice: powerUpText.SetText("Stamina Juice"); break;
         case PowerUp.DoubleJump: powerUpText.SetText("Double Jump"); break;
         // An unlisted power-up throws before any tween is created, so the banner is left
         // unchanged.
         default: throw new ArgumentOutOfRangeException(nameof(powerUp), powerUp, null);
      }
      // One cycle only, so the banner plays once per activation.
      Sequence sequence = Sequence.Create(1, Sequence.SequenceCycleMode.Restart, Ease.Linear, false);
      
      // begin sequence animation
      sequence = sequence.Chain(Tween.Scale(transform, Vector3.zero, targetScale, 0.3f, easeAppear));
      // Example: duration 5 gives 0.3 s to appear, 4.7 s to drain and 0.3 s to disappear, 5.3 s in
      // all.
      sequence = sequence.Chain(Tween.UIFillAmount(fillBarPowerUp, 1, 0, duration - 0.3f, Ease.InOutSine));
      sequence.Chain(Tween.Scale(transform, targetScale, Vector3.zero, 0.3f, easeDisappear));
   }
}
