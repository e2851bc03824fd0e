namespace FtpBuilder;

public enum Goal { Ftp, Base, GranFondo, Climbing, Racing, Fitness }

public enum Level { Beginner, Intermediate, Advanced }

/// <summary>Fitness also means "no running goal".</summary>
public enum RunGoal { Fitness, K5, K10, Half, Marathon, Duathlon, Triathlon }

/// <summary>The device roles, in the order of the device cards.</summary>
public enum Role { Trainer, Power, HeartRate }

/// <summary>Finished shows the summary until the engine is reset.</summary>
public enum RideState { Idle, Running, Paused, Finished }

public enum IntervalBeep { Short, Long }
