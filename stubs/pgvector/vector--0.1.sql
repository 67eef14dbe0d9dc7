-- Stand-in for pgvector (the PostgreSQL "vector" extension), which is not served here.
-- SQL only: "vector" is a domain over real[], so it takes no type modifier
-- (declare columns as plain "vector", not "vector(1536)"), and values are written
-- as arrays ('{1,2,3}' or ARRAY[1,2,3]::real[]), not pgvector's '[1,2,3]'.
-- Distances follow pgvector: <=> cosine distance (1 - cosine similarity),
-- <-> Euclidean distance, <#> negative inner product.

\echo Use "CREATE EXTENSION vector" to load this file. \quit

CREATE DOMAIN vector AS real[]
    CHECK (array_ndims(VALUE) = 1 AND array_position(VALUE, NULL) IS NULL);

CREATE FUNCTION vector_dims(a vector) RETURNS integer
    LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE
    AS $$ SELECT cardinality(a) $$;

CREATE FUNCTION vector_norm(a vector) RETURNS double precision
    LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE
    AS $$ SELECT sqrt(sum(x::float8 * x::float8)) FROM unnest(a) AS t(x) $$;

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

CREATE FUNCTION l2_distance(a vector, b vector) RETURNS double precision
    LANGUAGE plpgsql IMMUTABLE STRICT PARALLEL SAFE
    AS $$
BEGIN
    IF cardinality(a) <> cardinality(b) THEN
        RAISE EXCEPTION 'different vector dimensions % and %', cardinality(a), cardinality(b);
    END IF;
    RETURN coalesce((SELECT sqrt(sum((x::float8 - y::float8) ^ 2)) FROM unnest(a, b) AS t(x, y)), 0);
END
$$;

CREATE FUNCTION inner_product(a vector, b vector) RETURNS double precision
    LANGUAGE plpgsql IMMUTABLE STRICT PARALLEL SAFE
    AS $$
BEGIN
    IF cardinality(a) <> cardinality(b) THEN
        RAISE EXCEPTION 'different vector dimensions % and %', cardinality(a), cardinality(b);
    END IF;
    RETURN coalesce((SELECT sum(x::float8 * y::float8) FROM unnest(a, b) AS t(x, y)), 0);
END
$$;

CREATE FUNCTION vector_negative_inner_product(a vector, b vector) RETURNS double precision
    LANGUAGE plpgsql IMMUTABLE STRICT PARALLEL SAFE
    AS $$
BEGIN
    IF cardinality(a) <> cardinality(b) THEN
        RAISE EXCEPTION 'different vector dimensions % and %', cardinality(a), cardinality(b);
    END IF;
    RETURN - coalesce((SELECT sum(x::float8 * y::float8) FROM unnest(a, b) AS t(x, y)), 0);
END
$$;

CREATE OPERATOR <=> (
    LEFTARG = vector, RIGHTARG = vector, FUNCTION = cosine_distance, COMMUTATOR = '<=>'
);

CREATE OPERATOR <-> (
    LEFTARG = vector, RIGHTARG = vector, FUNCTION = l2_distance, COMMUTATOR = '<->'
);

CREATE OPERATOR <#> (
    LEFTARG = vector, RIGHTARG = vector, FUNCTION = vector_negative_inner_product, COMMUTATOR = '<#>'
);
