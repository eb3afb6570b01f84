/*
 * Keeps the display state of a controller-mapping preview: a main pointer and a vertical pointer
 * on a 0–100 scale, per-control mapped and pressed flags, copied stick values, and two gauges held
 * both as an angle in radians and as a 0–100 value. Every property setter stores its value and
 * raises PropertyChanged, so each assignment in the update methods reaches bound views.
 * UpdateFromController is meant to be called repeatedly. It recomputes the mapped flags from the
 * live ControllerManager, reads axes and then buttons, and moves or eases state from where the
 * previous call left it. UpdateFromProfile instead resets everything and derives the mapped flags
 * from a saved ControllerProfile.
 */
#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using QuadeLia.Controllers.Models;
using QuadeLia.Controllers.Services;
using SkiaSharp;
using System;
using System.Linq;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// 控制器映射仿真界面的状态管理类
    /// </summary>
    public class SimulatorPreviewState : System.ComponentModel.INotifyPropertyChanged
    {
        // 主要瞄准点位置
        private double mainPointerX = 50.0;

        /// <summary>
        /// 主要瞄准点X坐标
        /// </summary>
        public double MainPointerX
        {
            get => mainPointerX;
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged, so
                // repeated updates with the same position still notify listeners; the other
                // properties follow the same pattern.
                mainPointerX = value;
                OnPropertyChanged(nameof(MainPointerX));
            }
        }

        /// <summary>
        /// Starts at the centre, 50. UpdateFromController clamps it to 0–100 and raises it when a
        /// MainPointerY axis reads positive.
        /// </summary>
        private double mainPointerY = 50.0;
        /// <summary>
        /// 主要瞄准点Y坐标
        /// </summary>
        public double MainPointerY
        {
            get => mainPointerY;
            set
            {
                mainPointerY = value;
                OnPropertyChanged(nameof(MainPointerY));
            }
        }

        /// <summary>
        /// Starts at 50, but UpdateFromController keeps it between 3.75 and 96.25 rather than the
        /// full 0–100 range used for the main pointer.
        /// </summary>
        private double verticalPointer = 50.0;
        /// <summary>
        /// 垂直指针位置
        /// </summary>
        public double VerticalPointer
        {
            get => verticalPointer;
            set
            {
                verticalPointer = value;
                OnPropertyChanged(nameof(VerticalPointer));
            }
        }

        // 控制状态
        private bool isMainXAxisMapped;

        /// <summary>
        /// 主瞄准点X轴是否已映射
        /// </summary>
        public bool IsMainXAxisMapped
        {
            // Set either by UpdateMappingStatus from live controllers or by UpdateFromProfile from
            // a saved profile. The two use different rules for button-only mappings, so the value
            // depends on which one ran last.
            get => isMainXAxisMapped;
            set
            {
                isMainXAxisMapped = value;
                OnPropertyChanged(nameof(IsMainXAxisMapped));
            }
        }

        private bool isMainYAxisMapped;
        /// <summary>
        /// 主瞄准点Y轴是否已映射
        /// </summary>
        public bool IsMainYAxisMapped
        {
            get => isMainYAxisMapped;
            set
            {
                isMainYAxisMapped = value;
                OnPropertyChanged(nameof(IsMainYAxisMapped));
            }
        }

        private bool isVerticalAxisMapped;
        /// <summary>
        /// 瞄准线上下移动是否已映射
        /// </summary>
        public bool IsVerticalAxisMapped
        {
            get => isVerticalAxisMapped;
            set
            {
                isVerticalAxisMapped = value;
                OnPropertyChanged(nameof(IsVerticalAxisMapped));
            }
        }

        private bool isFuelControlMapped;
        /// <summary>
        /// 燃油控制是否已映射
        /// </summary>
        public bool IsFuelControlMapped
        {
            get => isFuelControlMapped;
            set
            {
                isFuelControlMapped = value;
                OnPropertyChanged(nameof(IsFuelControlMapped));
            }
        }

        private bool isPWRControlMapped;
        /// <summary>
        /// 电源控制是否已映射
        /// </summary>
        public bool IsPWRControlMapped
        {
            get => isPWRControlMapped;
            set
            {
                isPWRControlMapped = value;
                OnPropertyChanged(nameof(IsPWRControlMapped));
            }
        }

        // 按钮状态
        private bool isClutchResetMapped;

        /// <summary>
        /// 离合重置按钮是否已映射
        /// </summary>
        public bool IsClutchResetMapped
        {
            get => isClutchResetMapped;
            set
            {
                isClutchResetMapped = value;
                OnPropertyChanged(nameof(IsClutchResetMapped));
            }
        }

        /// <summary>
        /// Also true when a button is mapped to DLTLeftAndClutchReset, which sets both this flag
        /// and IsClutchResetMapped.
        /// </summary>
        private bool isDLTLeftButtonMapped;
        /// <summary>
        /// 攻击警报做出规避左侧按钮映射
        /// </summary>
        public bool IsDLTLeftButtonMapped
        {
            get => isDLTLeftButtonMapped;
            set
            {
                isDLTLeftButtonMapped = value;
                OnPropertyChanged(nameof(IsDLTLeftButtonMapped));
            }
        }

        private bool isDLTRightButtonMapped;
        /// <summary>
        /// 攻击警报做出规避右侧按钮映射
        /// </summary>
        public bool IsDLTRightButtonMapped
        {
            get => isDLTRightButtonMapped;
            set
            {
                isDLTRightButtonMapped = value;
                OnPropertyChanged(nameof(IsDLTRightButtonMapped));
            }
        }

        /// <summary>
        /// Cleared at the start of every UpdateFromController call and set again only while a
        /// mapped button is held, so it tracks the current press rather than latching.
        /// </summary>
        private bool isDLTLeftPressed;
        /// <summary>
        /// 规避左侧按钮是否被按下
        /// </summary>
        public bool IsDLTLeftPressed
        {
            get => isDLTLeftPressed;
            set
            {
                isDLTLeftPressed = value;
                OnPropertyChanged(nameof(IsDLTLeftPressed));
            }
        }

        private bool isDLTRightPressed;
        /// <summary>
        /// 规避右侧按钮是否被按下
        /// </summary>
        public bool IsDLTRightPressed
        {
            get => isDLTRightPressed;
            set
            {
                isDLTRightPressed = value;
                OnPropertyChanged(nameof(IsDLTRightPressed));
            }
        }

        /// <summary>
        /// Set by a ClutchResetButton press and also by either combined DLT-and-clutch-reset
        /// button.
        /// </summary>
        private bool isClutchResetPressed;
        /// <summary>
        /// 离合重置按钮是否被按下
        /// </summary>
        public bool IsClutchResetPressed
        {
            get => isClutchResetPressed;
            set
            {
                isClutchResetPressed = value;
                OnPropertyChanged(nameof(IsClutchResetPressed));
            }
        }

        // 仪表盘状态
        private double fuelGaugeValue;

        /// <summary>
        /// 燃油仪表盘值，范围0-100
        /// </summary>
        public double FuelGaugeValue
        {
            // Derived from FuelGaugeAngle at the end of each UpdateFromController call. Assigning
            // it directly does not move the angle, and the next update overwrites it.
            get => fuelGaugeValue;
            set
            {
                fuelGaugeValue = value;
                OnPropertyChanged(nameof(FuelGaugeValue));
            }
        }

        private double powerGaugeValue;
        /// <summary>
        /// 电源仪表盘值，范围0-100
        /// </summary>
        public double PowerGaugeValue
        {
            get => powerGaugeValue;
            set
            {
                powerGaugeValue = value;
                OnPropertyChanged(nameof(PowerGaugeValue));
            }
        }

        /// <summary>
        /// 燃油仪表盘指针角度
        /// </summary>
        public double FuelGaugeAngle
        {
            // Radians. It persists across updates: held buttons step it and clamp it to −π/2..π/2,
            // while a mapped axis eases it toward NormalizedValue × π/2. Its backing field is
            // declared further down with the other angle fields.
            get => fuelGaugeAngle;
            set
            {
                fuelGaugeAngle = value;
                OnPropertyChanged(nameof(FuelGaugeAngle));
            }
        }

        /// <summary>
        /// 电源仪表盘指针角度
        /// </summary>
        public double PowerGaugeAngle
        {
            // Handled the same way as FuelGaugeAngle, but driven by PowerControl axes and by the
            // PowerControlIncrease and PowerControlDecrease buttons.
            get => powerGaugeAngle;
            set
            {
                powerGaugeAngle = value;
                OnPropertyChanged(nameof(PowerGaugeAngle));
            }
        }

        // 连续控制状态
        private float leftStickX;

        /// <summary>
        /// Copied from the first controller in the manager only, so other controllers' sticks are
        /// not reflected. The stick values keep their last reading when an update finds no
        /// controllers.
        /// </summary>
        public float LeftStickX
        {
            get => leftStickX;
            set
            {
                leftStickX = value;
                OnPropertyChanged(nameof(LeftStickX));
            }
        }

        private float leftStickY;
        public float LeftStickY
        {
            get => leftStickY;
            set
            {
                leftStickY = value;
                OnPropertyChanged(nameof(LeftStickY));
            }
        }

        private float rightStickX;
        public float RightStickX
        {
            get => rightStickX;
            set
            {
                rightStickX = value;
                OnPropertyChanged(nameof(RightStickX));
            }
        }

        private float rightStickY;
        public float RightStickY
        {
            get => rightStickY;
            set
            {
                rightStickY = value;
                OnPropertyChanged(nameof(RightStickY));
            }
        }

        // 指针角度
        private double fuelGaugeAngle;
        private double powerGaugeAngle;
        /// <summary>
        /// Used in two ways: as the dead zone on a normalized gauge axis value, where a magnitude
        /// below 0.05 reads as zero, and as the per-call angle step, in radians, for a held gauge
        /// increase or decrease button.
        /// </summary>
        private const double GaugeNeutralZone = 0.05;
        /// <summary>
        /// The fraction of the remaining gap to the target angle closed on each update while a
        /// gauge axis is mapped. After n calls, 0.9^n of the gap remains, so about 22 calls close
        /// 90 percent of it.
        /// </summary>
        private const double GaugeInterpolationFactor = 0.1;

        /// <summary>
        /// 更新映射状态
        /// </summary>
        /// <param name="manager">控制器管理器实例</param>
        public void UpdateMappingStatus(ControllerManager manager)
        {
            // A null manager or an empty controller list clears every flag. Otherwise a control
            // counts as mapped when any single controller has an axis bound to it, or when that
            // same controller has both of its direction buttons. For example, Left on one
            // controller and Right on another leave IsMainXAxisMapped false. The clutch-reset and
            // DLT flags need only one button, and a combined DLT-and-clutch-reset button counts
            // for both.
            if (manager == null || manager.Controllers.Count == 0)
            {
                ResetAllMappingStatus();
                return;
            }

            // 主X轴
            IsMainXAxisMapped =
                manager.Controllers.Any(controller =>
                    controller.Axes.Any(a => a.MappedAction == ControllerAction.MainPointerX) ||
                    (controller.Buttons.Any(b => b.MappedAction == ControllerAction.MainPointerLeft) &&
                     controller.Buttons.Any(b => b.MappedAction == ControllerAction.MainPointerRight)));

            // 主Y轴
            IsMainYAxisMapped =
                manager.Controllers.Any(controller =>
                    controller.Axes.Any(a => a.MappedAction == ControllerAction.MainPointerY) ||
                    (controller.Buttons.Any(b => b.MappedAction == ControllerAction.MainPointerUp) &&
                     controller.Buttons.Any(b => b.MappedAction == ControllerAction.MainPointerDown)));

            // 垂直
            IsVerticalAxisMapped =
                manager.Controllers.Any(controller =>
                    controller.Axes.Any(a => a.MappedAction == ControllerAction.VerticalPointer) ||
                    (controller.Buttons.Any(b => b.MappedAction == ControllerAction.VerticalPointerUp) &&
                     controller.Buttons.Any(b => b.MappedAction == ControllerAction.VerticalPointerDown)));

            // 燃油
            IsFuelControlMapped =
                manager.Controllers.Any(controller =>
                    controller.Axes.Any(a => a.MappedAction == ControllerAction.FuelControl) ||
                    (controller.Buttons.Any(b => b.MappedAction == ControllerAction.FuelControlIncrease) &&
                     controller.Buttons.Any(b => b.MappedAction == ControllerAction.FuelControlDecrease)));

            // 电源
            IsPWRControlMapped =
                manager.Controllers.Any(controller =>
                    controller.Axes.Any(a => a.MappedAction == ControllerAction.PowerControl) ||
                    (controller.Buttons.Any(b => b.MappedAction == ControllerAction.PowerControlIncrease) &&
                     controller.Buttons.Any(b => b.MappedAction == ControllerAction.PowerControlDecrease)));

            // 离合重置
            IsClutchResetMapped =
                manager.Controllers.Any(controller =>
                    controller.Buttons.Any(b => b.MappedAction == ControllerAction.ClutchResetButton ||
                        b.MappedAction == ControllerAction.DLTLeftAndClutchReset ||
                        b.MappedAction == ControllerAction.DLTRightAndClutchReset));

            // DLT左
            IsDLTLeftButtonMapped =
                manager.Controllers.Any(controller =>
                    controller.Buttons.Any(b => b.MappedAction == ControllerAction.DLTLeftButton ||
                        b.MappedAction == ControllerAction.DLTLeftAndClutchReset));

            // DLT右
            IsDLTRightButtonMapped =
                manager.Controllers.Any(controller =>
                    controller.Buttons.Any(b => b.MappedAction == ControllerAction.DLTRightButton ||
                        b.MappedAction == ControllerAction.DLTRightAndClutchReset));
        }

        /// <summary>
        /// 从控制器状态更新
        /// </summary>
        /// <param name="manager">控制器管理器实例</param>
        public void UpdateFromController(ControllerManager manager)
        {
            // 1. 映射
            UpdateMappingStatus(manager);

            // Deltas use a ±50 scale for axes and ±25 for buttons. They start at zero, so a
            // control with no input during this call leaves its pointer where it is.
            double deltaY = 0;
            double deltaX = 0;
            double deltaLateralY = 0;

            // Pressed flags are cleared before scanning so that they reflect only the buttons held
            // during this call.
            IsDLTLeftPressed = false;
            IsDLTRightPressed = false;
            IsClutchResetPressed = false;

            // The targets start from the current angles but are applied only when a gauge axis is
            // found below.
            var targetFuelAngle = FuelGaugeAngle;
            var targetPowerAngle = PowerGaugeAngle;

            // Set whenever a gauge axis is mapped, even if it sits inside the dead zone. This
            // suppresses the button steps for the same gauge, so an axis mapping takes priority
            // over the increase and decrease buttons.
            bool axisFuelUpdated = false;
            bool axisPowerUpdated = false;

            // Converts deltas into pointer units per call. A full axis (delta 50) moves a pointer
            // 1 unit, and a held button (delta 25) moves it 0.5.
            const double sensitivity = 0.02;

            // 2. 寻访全部控制输入
            if (manager?.Controllers?.Count > 0)
            {
                // The enclosing count check guarantees at least one controller, so First() has an
                // element to return.
                var firstController = manager.Controllers.First();
                LeftStickX = (float)firstController.LeftStickX;
                LeftStickY = (float)firstController.LeftStickY;
                RightStickX = (float)firstController.RightStickX;
                RightStickY = (float)firstController.RightStickY;

                // When several axes map to the same action, on one controller or across several,
                // the last one iterated wins, because each match overwrites the delta or the
                // target.
                foreach (var controller in manager.Controllers)
                {
                    foreach (var axis in controller.Axes)
                    {
                        if (axis.MappedAction == ControllerAction.VerticalPointer)
                        {
                            // For example, NormalizedValue 0.4 gives deltaY 20, which later lowers
                            // VerticalPointer by 0.4 per call.
                            deltaY = axis.NormalizedValue * 50;
                        }
                        else if (axis.MappedAction == ControllerAction.MainPointerX)
                        {
                            deltaX = axis.NormalizedValue * 50;
                        }
                        else if (axis.MappedAction == ControllerAction.MainPointerY)
                        {
                            // Negated here and subtracted again when applied to MainPointerY, so a
                            // positive axis value raises MainPointerY. For example, 0.5 gives
                            // deltaLateralY −25, which adds 0.5 per call.
                            deltaLateralY = -axis.NormalizedValue * 50;
                        }
                        else if (axis.MappedAction == ControllerAction.FuelControl)
                        {
                            var rawValue = axis.NormalizedValue;
                            // Values inside the dead zone give a zero target. Outside it the value
                            // is not rescaled, so 0.06 targets 0.06 × π/2 ≈ 0.094 rad and 1.0
                            // targets π/2.
                            if (Math.Abs(rawValue) < GaugeNeutralZone)
                            {
                                targetFuelAngle = 0;
                            }
                            else
                            {
                                targetFuelAngle = rawValue * (Math.PI / 2);
                            }
                            axisFuelUpdated = true;
                        }
                        else if (axis.MappedAction == ControllerAction.PowerControl)
                        {
                            // Uses the same dead zone and scaling as the fuel axis above.
                            var rawValue = axis.NormalizedValue;
                            if (Math.Abs(rawValue) < GaugeNeutralZone)
                            {
                                targetPowerAngle = 0;
                            }
                            else
                            {
                                targetPowerAngle = rawValue * (Math.PI / 2);
                            }
                            axisPowerUpdated = true;
                        }
                    }
                }

                // 3. button 
                foreach (var controller in manager.Controllers)
                {
                    // Buttons are read after all axes, so a held direction button replaces any
                    // axis delta for the same pointer. If both opposite buttons are held,
                    // whichever is iterated last decides the direction.
                    foreach (var button in controller.Buttons)
                    {
                        if (!button.Pressed)
                            continue;

                        switch (button.MappedAction)
                        {
                            case ControllerAction.VerticalPointerUp:
                                deltaY = 25;
                                break;
                            case ControllerAction.VerticalPointerDown:
                                deltaY = -25;
                                break;
                            case ControllerAction.MainPointerLeft:
                                deltaX = -25;
                                break;
                            case ControllerAction.MainPointerRight:
                                deltaX = 25;
                                break;
                            case ControllerAction.MainPointerUp:
                                deltaLateralY = 25;
                                break;
                            case ControllerAction.MainPointerDown:
                                deltaLateralY = -25;
                                break;
                            case ControllerAction.DLTLeftButton:
                            // A combined button sets both the DLT pressed flag and the clutch
                            // reset pressed flag.
                            case ControllerAction.DLTLeftAndClutchReset:
                                IsDLTLeftPressed = true;
                                if (button.MappedAction == ControllerAction.DLTLeftAndClutchReset)
                                    IsClutchResetPressed = true;
                                break;
                            case ControllerAction.DLTRightButton:
                            case ControllerAction.DLTRightAndClutchReset:
                                IsDLTRightPressed = true;
                                if (button.MappedAction == ControllerAction.DLTRightAndClutchReset)
                                    IsClutchResetPressed = true;
                                break;
                            case ControllerAction.ClutchResetButton:
                                IsClutchResetPressed = true;
                                break;
                            case ControllerAction.FuelControlIncrease:
                                // Button steps change the angle immediately instead of going
                                // through the easing target. Each held button adds 0.05 rad per
                                // call, so going from 0 to π/2 takes 32 calls, and two held
                                // Increase buttons step twice per call.
                                if (!axisFuelUpdated)
                                {
                                    FuelGaugeAngle += GaugeNeutralZone;
                                    // Clamps the angle to π/2. The step above and this clamp each
                                    // raise PropertyChanged.
                                    FuelGaugeAngle = Math.Min(FuelGaugeAngle, Math.PI / 2);
                                }
                                break;
                            case ControllerAction.FuelControlDecrease:
                                if (!axisFuelUpdated)
                                {
                                    FuelGaugeAngle -= GaugeNeutralZone;
                                    FuelGaugeAngle = Math.Max(FuelGaugeAngle, -Math.PI / 2);
                                }
                                break;
                            case ControllerAction.PowerControlIncrease:
                                // Uses the same stepping and clamping as the fuel buttons, and is
                                // skipped when a PowerControl axis is mapped.
                                if (!axisPowerUpdated)
                                {
                                    PowerGaugeAngle += GaugeNeutralZone;
                                    PowerGaugeAngle = Math.Min(PowerGaugeAngle, Math.PI / 2);
                                }
                                break;
                            case ControllerAction.PowerControlDecrease:
                                if (!axisPowerUpdated)
                                {
                                    PowerGaugeAngle -= GaugeNeutralZone;
                                    PowerGaugeAngle = Math.Max(PowerGaugeAngle, -Math.PI / 2);
                                }
                                break;
                        }
                    }
                }
            }

            // 更新垂直指针
            double newVerticalPointer = VerticalPointer - deltaY * sensitivity;

            // 限制在范围内
            const double MIN_STAGE_BOUND = 3.75;
            // Together with MIN_STAGE_BOUND this gives bounds of 3.75 and 96.25, symmetric around
            // 50.
            const double MAX_STAGE_BOUND = 100.0 - MIN_STAGE_BOUND;
            double surfaceVerticalMin = MIN_STAGE_BOUND;
            double surfaceVerticalMax = MAX_STAGE_BOUND;
            // Clamped after the step, so a held input stops at the edge instead of overshooting.
            // With a null manager or no controllers the deltas are zero, and the pointer is only
            // re-clamped.
            if (newVerticalPointer < surfaceVerticalMin)
                newVerticalPointer = surfaceVerticalMin;
            if (newVerticalPointer > surfaceVerticalMax)
                newVerticalPointer = surfaceVerticalMax;

            VerticalPointer = newVerticalPointer;

            // 更新主瞄准点
            double candidateMainPointerX = MainPointerX + deltaX * sensitivity;
            // An Up button (deltaLateralY 25) lowers MainPointerY by 0.5 per call, and a Down
            // button raises it by the same amount.
            double candidateMainPointerY = MainPointerY - deltaLateralY * sensitivity;

            // The main pointer uses the full 0–100 range on both coordinates, unlike the inset
            // bounds of the vertical pointer.
            const double minBoundMainPointer = 0;
            const double maxBoundMainPointer = 100;

            if (candidateMainPointerX < minBoundMainPointer)
                candidateMainPointerX = minBoundMainPointer;
            if (candidateMainPointerX > maxBoundMainPointer)
                candidateMainPointerX = maxBoundMainPointer;

            if (candidateMainPointerY < minBoundMainPointer)
                candidateMainPointerY = minBoundMainPointer;
            if (candidateMainPointerY > maxBoundMainPointer)
                candidateMainPointerY = maxBoundMainPointer;

            // Assigned even when unchanged, so PropertyChanged fires for both coordinates on every
            // update.
            MainPointerX = candidateMainPointerX;
            MainPointerY = candidateMainPointerY;

            // 更新仪表盘
            if (axisFuelUpdated)
            {
                // Closes one tenth of the remaining gap on each call. Moving from 0 toward π/2,
                // the first call gives about 0.157 rad and the second about 0.298 rad. The angle
                // approaches the target without reaching it exactly.
                FuelGaugeAngle += (targetFuelAngle - FuelGaugeAngle) * GaugeInterpolationFactor;
            }
            // Maps −π/2..π/2 linearly onto 0..100, with 0 rad at 50; for example, π/4 gives 75. It
            // is recomputed on every call, so both button steps and easing reach the value.
            FuelGaugeValue = ((FuelGaugeAngle / (Math.PI / 2)) + 1) * 50;

            if (axisPowerUpdated)
            {
                PowerGaugeAngle += (targetPowerAngle - PowerGaugeAngle) * GaugeInterpolationFactor;
            }
            PowerGaugeValue = ((PowerGaugeAngle / (Math.PI / 2)) + 1) * 50;
        }

        /// <summary>
        /// 从控制器配置文件更新
        /// </summary>
        /// <param name="profile">控制器配置文件</param>
        public void UpdateFromProfile(ControllerProfile? profile)
        {
            // Resets positions and pressed flags as well as the mapped flags, so loading a profile
            // returns the preview to the centre with both gauges at 50.
            ResetPositions();
            ResetButtonStates();
            ResetAllMappingStatus();

            // A null profile leaves everything at those defaults.
            if (profile == null)
            {
                ResetAllMappingStatus();
                return;
            }

            // Flags are only ever set to true here, after all of them were cleared above. A single
            // direction button is enough here, unlike UpdateMappingStatus, which needs both
            // directions.
            foreach (var controller in profile.ControllerSettings)
            {
                // Axis actions without a case here leave the flags unchanged.
                foreach (var axis in controller.Axes)
                {
                    switch (axis.MappedAction)
                    {
                        case ControllerAction.MainPointerX:
                            IsMainXAxisMapped = true;
                            break;
                        case ControllerAction.MainPointerY:
                            IsMainYAxisMapped = true;
                            break;
                        case ControllerAction.VerticalPointer:
                            IsVerticalAxisMapped = true;
                            break;
                        case ControllerAction.FuelControl:
                            IsFuelControlMapped = true;
                            break;
                        case ControllerAction.PowerControl:
                            IsPWRControlMapped = true;
                            break;


                    }
                }

                foreach (var button in controller.Buttons)
                {
                    switch (button.MappedAction)
                    {
                        case ControllerAction.DLTLeftAndClutchReset:
                            IsDLTLeftButtonMapped = true;
                            IsClutchResetMapped = true;
                            break;
                        case ControllerAction.DLTRightAndClutchReset:
                            IsDLTRightButtonMapped = true;
                            IsClutchResetMapped = true;
                            break;
                        case ControllerAction.DLTLeftButton:
                            IsDLTLeftButtonMapped = true;
                            break;
                        case ControllerAction.DLTRightButton:
                            IsDLTRightButtonMapped = true;
                            break;
                        case ControllerAction.ClutchResetButton:
                            IsClutchResetMapped = true;
                            break;
                        case ControllerAction.MainPointerLeft:
                        case ControllerAction.MainPointerRight:
                            IsMainXAxisMapped = true;
                            break;
                        case ControllerAction.MainPointerUp:
                        case ControllerAction.MainPointerDown:
                            IsMainYAxisMapped = true;
                            break;
                        case ControllerAction.VerticalPointerUp:
                        case ControllerAction.VerticalPointerDown:
                            IsVerticalAxisMapped = true;
                            break;
                        case ControllerAction.FuelControlIncrease:
                        case ControllerAction.FuelControlDecrease:
                            IsFuelControlMapped = true;
                            break;
                        case ControllerAction.PowerControlIncrease:
                        case ControllerAction.PowerControlDecrease:
                            IsPWRControlMapped = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 重置所有映射状态
        /// </summary>
        private void ResetAllMappingStatus()
        {
            // Clears only the mapped flags. Positions, gauges and pressed flags are handled by
            // ResetPositions and ResetButtonStates.
            IsMainXAxisMapped = false;
            IsMainYAxisMapped = false;
            IsVerticalAxisMapped = false;
            IsFuelControlMapped = false;
            IsPWRControlMapped = false;
            IsClutchResetMapped = false;
            IsDLTLeftButtonMapped = false;
            IsDLTRightButtonMapped = false;
        }

        /// <summary>
        /// 重置所有位置到初始值
        /// </summary>
        private void ResetPositions()
        {
            // The gauge values are set to 50 to match angle 0 under the (angle / (π/2) + 1) × 50
            // mapping used in UpdateFromController.
            MainPointerX = 50;
            MainPointerY = 50;
            VerticalPointer = 50;

            LeftStickX = 0;
            LeftStickY = 0;
            RightStickX = 0;
            RightStickY = 0;

            FuelGaugeAngle = 0;
            PowerGaugeAngle = 0;
            FuelGaugeValue = 50;
            PowerGaugeValue = 50;
        }

        /// <summary>
        /// 重置按钮状态
        /// </summary>
        private void ResetButtonStates()
        {
            // Resets the pressed flags only. UpdateFromController also clears them at the start of
            // every call.
            IsDLTLeftPressed = false;
            IsDLTRightPressed = false;
            IsClutchResetPressed = false;
        }

        /// <summary>
        /// 属性变化事件
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 触发属性变化通知
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // With no subscribers, the null-conditional call does nothing. Callers pass nameof
            // explicitly, so CallerMemberName fills in the name only when none is given.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
