-- Stand-in for pgvector (the PostgreSQL "vector" extension), which is not served here.
-- SQL only: "vector" is a domain over real[], so it takes no type modifier
-- (declare columns as plain "vector", not "vector(1536)"), and values are written
-- as arrays ('{1,2,3}' or ARRAY[1,2,3]::real[]), not pgvector's '[1,2,3]'.
-- <=> is pgvector's cosine distance (1 - cosine similarity).

\echo Use "CREATE EXTENSION vector" to load this file. \quit

CREATE DOMAIN vector AS real[]
    CHECK (array_ndims(VALUE) = 1 AND array_position(VALUE, NULL) IS NULL);

CREATE FUNCTION cosine_distance(a vector, b vector) RETURNS double precision
    LANGUAGE plpgsql IMMUTABLE STRICT PARALLEL SAFE
    AS $$
DECLARE
    dot float8; na float8; nb float8;
BEGIN
    IF cardinality(a) <> cardinality(b) THEN
        RAISE EXCEPTION 'different vector dimensions % and %', cardinality(a), cardinality(b);
    END IF;
    SELECT sum(x::float8 * y::float8), sum(x::float8 * x::float8), sum(y::float8 * y::float8)
      INTO dot, na, nb
      FROM unnest(a, b) AS t(x, y);
    IF na IS NULL OR na = 0 OR nb = 0 THEN
        RETURN 'NaN'::float8;
    END IF;
    -- clamp like pgvector so rounding never leaves [0, 2]
    RETURN 1 - greatest(-1, least(1, dot / sqrt(na * nb)));
END
$$;

CREATE OPERATOR <=> (
    LEFTARG = vector, RIGHTARG = vector, FUNCTION = cosine_distance, COMMUTATOR = '<=>'
);
