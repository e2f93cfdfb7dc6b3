namespace CloudServer.Models.DTOs;

// The workout programs' request bodies (/cloud-api/tenant/workout-programs); the days are stored as DaysJson.

/// <summary>A member's workout program, created or updated (Version: the one read, on update).</summary>
public record WorkoutProgramDto(
    Guid MemberId,
    Guid? TrainerId,
    string Name,
    string Goal,
    string Level,
    int DurationWeeks,
    string? Notes,
    List<WorkoutDayDto> Days,
    string? IdempotencyKey,
    int Version);

/// <summary>One training day of a program.</summary>
public record WorkoutDayDto(int DayNumber, string? Name, List<WorkoutExerciseDto>? Exercises);

/// <summary>One exercise of a training day.</summary>
public record WorkoutExerciseDto(string? Name, string? Reps);

/// <summary>Turns a program on or off (Version: the one read).</summary>
public record WorkoutStatusDto(bool IsActive, int Version);
